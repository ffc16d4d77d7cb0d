using System;
using System.Net;
using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload
{
  /// <summary>
  /// An uploader as the upload tool drives it: the tool sets the device and the image, then calls
  /// ExecuteUploadStep until it returns false.
  /// </summary>
  public interface IFirmwareImageUploader : IDisposable
  {
    string HostOrIpAddress { get; set; }

    int Port { get; set; }

    bool Secure { get; set; }

    /// <summary>
    /// The address of this machine that the device reaches the TFTP server at.
    /// </summary>
    IPAddress LocalIPAddress { get; set; }

    void SetData(byte[] data, int crc);

    bool ExecuteUploadStep();

    event EventHandler<UploadEventArgs> UploadStatus;

    event EventHandler<ProgressEventArgs> UploadProgress;
  }

  /// <summary>
  /// An uploader that the upload tool hands its upload manager to.
  /// </summary>
  public interface IFirmwareUploadManagerUser
  {
    void SetFirmwareUploadManager(IFirmwareUploadManager firmwareUploadManager);
  }

  /// <summary>
  /// The upload tool's knowledge of the discovered devices; the tool implements it.
  /// </summary>
  public interface IFirmwareUploadManager
  {
    string PskIdentity { get; }

    string GetDeviceRegistrationType(string hostOrIpAddress);

    string GetDeviceDomainName(string hostOrIpAddress);

    ushort GetDevicePort(string hostOrIpAddress);

    /// <summary>
    /// The DNS-SD browser of a registration type in a domain, or null.
    /// </summary>
    object GetServiceBrowser(string registrationType, string domainName);

    /// <summary>
    /// Has discovery look for the device again; DeviceDiscovered tells when it is seen.
    /// </summary>
    void ReconfirmService(string hostOrIpAddress, string registrationType, string domainName);

    event EventHandler<DiscoveredDeviceEventArgs> DeviceDiscovered;
  }

  /// <summary>
  /// A device that discovery found (Added) or lost.
  /// </summary>
  public class DiscoveredDeviceEventArgs : EventArgs
  {
    public DiscoveredDeviceEventArgs(bool added, string name, string registrationType, string domainName, string hostName, string hostIpAddress)
    {
      Added = added;
      Name = name;
      RegistrationType = registrationType;
      DomainName = domainName;
      HostName = hostName;
      HostIpAddress = hostIpAddress;
    }

    public bool Added { get; }

    public string Name { get; }

    public string RegistrationType { get; }

    public string DomainName { get; }

    public string HostName { get; }

    public string HostIpAddress { get; }
  }

  public enum FirmwareUploadStatus
  {
    Starting,
    Failed,
    Finished,
  }

  /// <summary>
  /// A change of an upload's status.
  /// </summary>
  public class UploadEventArgs : EventArgs
  {
    public UploadEventArgs(OcpComponent component, string hostOrIpAddress, int port, FirmwareUploadStatus status)
    {
      Component = component;
      HostOrIpAddress = hostOrIpAddress;
      Port = port;
      Status = status;
    }

    public OcpComponent Component { get; }

    public string HostOrIpAddress { get; }

    public int Port { get; }

    public FirmwareUploadStatus Status { get; }
  }

  /// <summary>
  /// An upload's progress in percent.
  /// </summary>
  public class ProgressEventArgs : EventArgs
  {
    public ProgressEventArgs(OcpComponent component, string hostOrIpAddress, int port, double progress)
    {
      Component = component;
      HostOrIpAddress = hostOrIpAddress;
      Port = port;
      Progress = progress;
    }

    public OcpComponent Component { get; }

    public string HostOrIpAddress { get; }

    public int Port { get; }

    public double Progress { get; }
  }

  /// <summary>
  /// The DNS-SD service types of the devices, compared ignoring case, and the upload tool's OCA
  /// network object.
  /// </summary>
  public static class FirmwareUploadManagerHelpers
  {
    public const string REG_TYPE_OCP = "_ocp._tcp";
    public const string REG_TYPE_OCA = "_oca._tcp";
    public const string REG_TYPE_OCA_SEC = "_ocasec._tcp";

    /// <summary>
    /// The object number of the network that the upload tool's OCA connections go through.
    /// </summary>
    public const uint FWUT_OCA_NETWORK_ONO = 0x1000;
  }
}
