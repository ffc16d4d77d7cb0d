using Oca.HostInterface.Interfaces;

namespace Ixdalin.Dalrenex.HostInterface.Interfaces
{
  /// <summary>
  /// The host's DNS-SD browser for Dalrenex devices, handed to an OCA connection.
  /// </summary>
  public class DalrenexServiceBrowser : Ocp1ServiceBrowser
  {
  }

  /// <summary>
  /// What the host interface sets for every connection.
  /// </summary>
  public static class DalrenexHostInterface
  {
    /// <summary>
    /// The PSK identity of a secure connection when no upload manager gives one.
    /// </summary>
    public const string DefaultPskIdentity = "Dalrenex";
  }
}
