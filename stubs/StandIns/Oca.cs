// STAND-IN for the OCA control library (Oca.*), which is not ours: only the members that the
// uploaders call, carried over the stand-in transport (DeviceLink.cs). A secure session goes as
// plain TCP, and the PSK identity is not used.
using System;
using Stubs;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.HostInterface.Interfaces;

namespace Oca.Occ.DataTypes
{
  public sealed class OcaString
  {
    public OcaString(string value)
    {
      Value = value;
    }

    public string Value { get; }

    public override string ToString() => Value;
  }

  public readonly struct OcaUint16
  {
    private OcaUint16(ushort value)
    {
      Value = value;
    }

    public ushort Value { get; }

    public static explicit operator OcaUint16(ushort value) => new OcaUint16(value);

    public override string ToString() => Value.ToString();
  }
}

namespace Oca.Occ.DataTypes.Framework
{
  /// <summary>
  /// An OCA session; Invalid is no session.
  /// </summary>
  public readonly struct OcaSessionID : IEquatable<OcaSessionID>
  {
    public static readonly OcaSessionID Invalid = new OcaSessionID(0);

    public OcaSessionID(int value)
    {
      Value = value;
    }

    public int Value { get; }

    public bool Equals(OcaSessionID other) => Value == other.Value;
    public override bool Equals(object obj) => obj is OcaSessionID other && Equals(other);
    public override int GetHashCode() => Value;
    public override string ToString() => Value.ToString();
    public static bool operator ==(OcaSessionID left, OcaSessionID right) => left.Equals(right);
    public static bool operator !=(OcaSessionID left, OcaSessionID right) => !left.Equals(right);
  }

  public enum OcaStatus : byte
  {
    OK = 0,
    ProcessingFailed = 1,
    Timeout = 2,
  }
}

namespace Oca.Occ.DataTypes.Management
{
  /// <summary>
  /// A device component, by the device's own numbering.
  /// </summary>
  public enum OcaComponent : ushort
  {
  }
}

namespace Oca.HostInterface.Interfaces
{
  /// <summary>
  /// Writes the library's log lines to the console.
  /// </summary>
  public static class OcfHostInterface
  {
    public static void LogInfo(string format, params object[] args) => Log("INFO", format, args);

    public static void LogWarning(string format, params object[] args) => Log("WARNING", format, args);

    public static void LogError(string format, params object[] args) => Log("ERROR", format, args);

    private static void Log(string level, string format, object[] args)
    {
      Console.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, string.Format(format, args));
    }
  }

  /// <summary>
  /// The DNS-SD browser that a connection may name; the stand-in connects by host and port, so it
  /// browses nothing.
  /// </summary>
  public class Ocp1ServiceBrowser
  {
  }

  public enum SocketNetworkProtocolType
  {
    Tcp,
  }
}

namespace Oca.Ocf
{
  public abstract class OcaConnectParameters
  {
  }

  public class ConnectionLostEventArgs : EventArgs
  {
    public ConnectionLostEventArgs(OcaSessionID sessionID)
    {
      SessionID = sessionID;
    }

    public OcaSessionID SessionID { get; }
  }

  /// <summary>
  /// Opens and closes the OCA sessions, and raises ConnectionLost as soon as a device closes one.
  /// </summary>
  public sealed class OcaCommandHandlerController
  {
    private OcaCommandHandlerController()
    {
      Links.Lost += id => ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(new OcaSessionID(id)));
    }

    public static OcaCommandHandlerController Instance { get; } = new OcaCommandHandlerController();

    internal LinkTable Links { get; } = new LinkTable();

    public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

    /// <summary>
    /// Connects through the given network object to the device that the parameters name; Invalid
    /// when nothing answers. The stand-in has one network, so the object number is not used.
    /// </summary>
    public OcaSessionID Connect(uint networkONo, OcaConnectParameters connectParameters)
    {
      Oca.Ocp1.Ocp1ConnectParameters parameters = (Oca.Ocp1.Ocp1ConnectParameters)connectParameters;
      return new OcaSessionID(Links.Open(parameters.Host.Value, parameters.Port.Value));
    }

    public void Disconnect(OcaSessionID sessionID)
    {
      Links.Close(sessionID.Value);
    }

    public bool IsSessionIDValid(OcaSessionID sessionID)
    {
      return Links.IsOpen(sessionID.Value);
    }
  }
}

namespace Oca.Ocp1
{
  /// <summary>
  /// Where to connect over OCP.1. The stand-in uses the host and port alone.
  /// </summary>
  public class Ocp1ConnectParameters : Oca.Ocf.OcaConnectParameters
  {
    public Ocp1ConnectParameters(OcaString host, OcaUint16 port, SocketNetworkProtocolType protocolType,
      Ocp1ServiceBrowser serviceBrowser, OcaString name, bool secure, OcaString pskIdentity)
    {
      Host = host;
      Port = port;
    }

    public OcaString Host { get; }

    public OcaUint16 Port { get; }
  }

  public class Ocp1NetworkAddress
  {
    public Ocp1NetworkAddress(OcaString address, OcaUint16 port)
    {
      Address = address;
      Port = port;
    }

    public OcaString Address { get; }

    public OcaUint16 Port { get; }
  }
}

namespace Oca.Occ.Proxies.Managers
{
  /// <summary>
  /// The OCA firmware manager: commands go to ObjectNumber on the proxy's session.
  /// </summary>
  public class OcaFirmwareManagerProxy : IDisposable
  {
    public const uint ObjectNumber = 3;

    public OcaFirmwareManagerProxy(OcaSessionID sessionID)
    {
      SessionID = sessionID;
    }

    protected OcaSessionID SessionID { get; private set; }

    public void Dispose()
    {
      SessionID = OcaSessionID.Invalid;
    }

    /// <summary>
    /// Sends one method of the firmware manager and waits for its answer; Timeout on an invalid or
    /// lost session.
    /// </summary>
    protected OcaStatus SendCommand(byte methodIndex, byte[] parameters, out byte[] result)
    {
      byte status;
      bool sent = Oca.Ocf.OcaCommandHandlerController.Instance.Links.Send(
        SessionID.Value, ObjectNumber, methodIndex, parameters, true, out status, out result);
      return sent ? (OcaStatus)status : OcaStatus.Timeout;
    }
  }
}
