// STAND-IN for the OCP control library (Ixdalin.CAP.OCP), which is not ours: only the members
// that the uploaders call, carried over the stand-in transport (DeviceLink.cs). A secure session
// goes as plain TCP.
using System;
using Stubs;
using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.CAP.OCP.Data
{
  /// <summary>
  /// An OCP session; INVALID is no session.
  /// </summary>
  public readonly struct SessionID : IEquatable<SessionID>
  {
    public static readonly SessionID INVALID = new SessionID(0);

    public SessionID(int value)
    {
      Value = value;
    }

    public int Value { get; }

    public bool Equals(SessionID other) => Value == other.Value;
    public override bool Equals(object obj) => obj is SessionID other && Equals(other);
    public override int GetHashCode() => Value;
    public override string ToString() => Value.ToString();
    public static bool operator ==(SessionID left, SessionID right) => left.Equals(right);
    public static bool operator !=(SessionID left, SessionID right) => !left.Equals(right);
  }

  public enum OcpStatus : byte
  {
    Success = 0,
    Failed = 1,
    NotConnected = 2,
  }

  /// <summary>
  /// The OS components that the uploaders name; the FPGA/NIOS ones (17 and up) are cast in.
  /// </summary>
  public enum OcpComponent : ushort
  {
    ImageNIOS_1 = 10,
    FPGA_NIOS1_Combined = 11,
    FPGA_NIOS2_Combined = 12,
    Bootloader_NIOS1 = 13,
    FCS_Controller = 14,
  }

  public readonly struct OcpClassID
  {
    public OcpClassID(ushort value)
    {
      Value = value;
    }

    public ushort Value { get; }
  }

  public readonly struct OcpMethodID
  {
    public OcpMethodID(OcpClassID classID, byte index)
    {
      ClassID = classID;
      Index = index;
    }

    public OcpClassID ClassID { get; }

    public byte Index { get; }
  }
}

namespace Ixdalin.CAP.OCP
{
  public class ConnectionLostEventArgs : EventArgs
  {
    public ConnectionLostEventArgs(SessionID sessionID)
    {
      SessionID = sessionID;
    }

    public SessionID SessionID { get; }
  }

  /// <summary>
  /// Opens and closes the OCP sessions, and raises ConnectionLost as soon as a device closes one.
  /// </summary>
  public sealed class OcpCommandHandlerController
  {
    private OcpCommandHandlerController()
    {
      Links.Lost += id => ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(new SessionID(id)));
    }

    public static OcpCommandHandlerController Instance { get; } = new OcpCommandHandlerController();

    internal LinkTable Links { get; } = new LinkTable();

    public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

    /// <summary>
    /// Connects to host:port; INVALID when nothing answers. The stand-in has no use for the last
    /// two arguments.
    /// </summary>
    public SessionID Connect(string host, ushort port, bool secure, bool reserved, object context)
    {
      return new SessionID(Links.Open(host, port));
    }

    public void Disconnect(SessionID sessionID)
    {
      Links.Close(sessionID.Value);
    }

    public bool IsSessionIDValid(SessionID sessionID)
    {
      return Links.IsOpen(sessionID.Value);
    }
  }
}

namespace Ixdalin.CAP.OCP.Proxies
{
  /// <summary>
  /// The OCP firmware manager: commands go to ClassID on the proxy's session.
  /// </summary>
  public class OcpFirmwareManagerProxy : IDisposable
  {
    public static readonly OcpClassID ClassID = new OcpClassID(0x0040);

    /// <summary>
    /// The method that answers the boot loader's major version in its first result byte.
    /// </summary>
    public const byte BOOT_VERSION_METHODID = 1;

    private SessionID m_sessionID;

    /// <summary>
    /// The stand-in has no use for the two options.
    /// </summary>
    public OcpFirmwareManagerProxy(SessionID sessionID, bool option1, bool option2)
    {
      m_sessionID = sessionID;
    }

    /// <summary>
    /// Asked of the device; 0 when it does not answer.
    /// </summary>
    public int BootMajorVersion
    {
      get
      {
        byte[] result;
        OcpStatus status = SendCommandWithResponse(new OcpMethodID(ClassID, BOOT_VERSION_METHODID), Array.Empty<byte>(), out result);
        return status == OcpStatus.Success && result.Length > 0 ? result[0] : 0;
      }
    }

    public void Dispose()
    {
      m_sessionID = SessionID.INVALID;
    }

    protected OcpStatus SendCommandWithResponse(OcpMethodID methodID, byte[] parameters, out byte[] result)
    {
      byte status;
      bool sent = OcpCommandHandlerController.Instance.Links.Send(
        m_sessionID.Value, methodID.ClassID.Value, methodID.Index, parameters, true, out status, out result);
      return sent ? (OcpStatus)status : OcpStatus.NotConnected;
    }

    /// <summary>
    /// Sends without asking for an answer; true when the command went out.
    /// </summary>
    protected bool SendCommand(OcpMethodID methodID, byte[] parameters)
    {
      byte status;
      byte[] result;
      return OcpCommandHandlerController.Instance.Links.Send(
        m_sessionID.Value, methodID.ClassID.Value, methodID.Index, parameters, false, out status, out result);
    }
  }
}
