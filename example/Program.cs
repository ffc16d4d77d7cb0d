// The host's part of an upload and no more: it creates an uploader, hands it the device, the image
// and an upload manager of its own, and steps it to the end.
using System;
using System.IO;
using System.IO.Hashing;
using System.Net;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload.FpgaNIOS;
using Ixdalin.Dalrenex.HostInterface.Interfaces;

namespace Example
{
  /// <summary>
  /// An upload manager that knows one device, by the registration type and port it is given, in
  /// the domain "local.". Reconfirming the service finds the device again at once.
  /// </summary>
  public class ExampleUploadManager : IFirmwareUploadManager
  {
    private const string DOMAIN_NAME = "local.";

    private readonly string m_registrationType;
    private readonly ushort m_port;

    public ExampleUploadManager(string registrationType, ushort port)
    {
      m_registrationType = registrationType;
      m_port = port;
    }

    public event EventHandler<DiscoveredDeviceEventArgs> DeviceDiscovered;

    public string PskIdentity => DalrenexHostInterface.DefaultPskIdentity;

    public string GetDeviceRegistrationType(string hostOrIpAddress) => m_registrationType;

    public string GetDeviceDomainName(string hostOrIpAddress) => DOMAIN_NAME;

    public ushort GetDevicePort(string hostOrIpAddress) => m_port;

    /// <summary>
    /// None: there is no DNS-SD here, and the connections go to the host and port directly.
    /// </summary>
    public object GetServiceBrowser(string registrationType, string domainName) => null;

    public void ReconfirmService(string hostOrIpAddress, string registrationType, string domainName)
    {
      DeviceDiscovered?.Invoke(this, new DiscoveredDeviceEventArgs(
        true, hostOrIpAddress, registrationType, domainName, hostOrIpAddress, hostOrIpAddress));
    }
  }

  public static class Program
  {
    /// <summary>
    /// Arguments: device host, device port, registration type, uploader name, image file, local
    /// address. Exits 0 when the upload finished, 1 when it failed, 2 on wrong arguments.
    /// </summary>
    public static int Main(string[] args)
    {
      IFirmwareImageUploader uploader = args.Length == 6 ? CreateUploader(args[3]) : null;
      if (uploader == null)
      {
        Console.Error.WriteLine("usage: Example HOST PORT REGISTRATION_TYPE UPLOADER IMAGE_FILE LOCAL_ADDRESS");
        Console.Error.WriteLine("  UPLOADER: NiosFPGA, NiosBootLoader, NiosOSImage or NiosFileSystemOrApplication");
        return 2;
      }

      FirmwareUploadStatus status = Upload(
        uploader, args[0], ushort.Parse(args[1]), args[2], File.ReadAllBytes(args[4]), IPAddress.Parse(args[5]));
      return status == FirmwareUploadStatus.Finished ? 0 : 1;
    }

    /// <summary>
    /// Runs one upload to its end, printing its status and progress, and disposes the uploader.
    /// </summary>
    public static FirmwareUploadStatus Upload(IFirmwareImageUploader uploader, string host, ushort port,
      string registrationType, byte[] image, IPAddress localAddress)
    {
      FirmwareUploadStatus status = FirmwareUploadStatus.Failed;
      uploader.UploadStatus += (sender, e) =>
      {
        status = e.Status;
        Console.WriteLine("Status: {0}", e.Status);
      };
      uploader.UploadProgress += (sender, e) => Console.WriteLine("Progress: {0}", e.Progress);

      uploader.HostOrIpAddress = host;
      uploader.Port = port;
      uploader.LocalIPAddress = localAddress;
      uploader.Secure = FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(registrationType, StringComparison.OrdinalIgnoreCase);
      uploader.SetData(image, (int)Crc32.HashToUInt32(image));
      ((IFirmwareUploadManagerUser)uploader).SetFirmwareUploadManager(new ExampleUploadManager(registrationType, port));

      while (uploader.ExecuteUploadStep())
      {
      }
      uploader.Dispose();
      return status;
    }

    private static IFirmwareImageUploader CreateUploader(string name)
    {
      switch (name)
      {
        case nameof(NiosFPGA): return new NiosFPGA();
        case nameof(NiosBootLoader): return new NiosBootLoader();
        case nameof(NiosOSImage): return new NiosOSImage();
        case nameof(NiosFileSystemOrApplication): return new NiosFileSystemOrApplication();
        default: return null;
      }
    }
  }
}
