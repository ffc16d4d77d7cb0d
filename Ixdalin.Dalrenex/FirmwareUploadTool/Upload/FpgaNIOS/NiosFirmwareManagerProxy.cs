using System;
using System.Net;
using Ixdalin.Dalrenex.DataTypes;
using Ixdalin.Dalrenex.Helpers;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Ocp1;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.FpgaNIOS
{
  /// <summary>
  /// Flags of the NIOS firmware manager's state; zero is operational. The same values as
  /// FpgaNIOSFirmwareManagerProxy.OcpNiosFirmwareManagerState.
  /// </summary>
  [Flags]
  public enum NiosFirmwareManagerState
  {
    Operational = 0x00,
    Disabled = 0x01,
    Error = 0x04,
    ReadyForTransfer = 0x10,
    ImageTransferFinished = 0x20,
  }

  /// <summary>
  /// The OCA twin of FpgaNIOSFirmwareManagerProxy: the same five commands with the same
  /// parameters, sent to the OCA firmware manager. The usual order is begin, add data, verify,
  /// end, then read state.
  /// </summary>
  internal sealed class NiosFirmwareManagerProxy : Oca.Occ.Proxies.Managers.OcaFirmwareManagerProxy
  {
    #region Constants

    private const byte BEGIN_NIOS_IMAGE_UPDATE_METHODID = 50;
    private const byte ADD_NIOS_IMAGE_DATA_METHODID = 51;
    private const byte VERIFY_NIOS_IMAGE_METHODID = 52;
    private const byte END_NIOS_IMAGE_UPDATE_METHODID = 53;
    private const byte GET_STATE_METHODID = 54;

    #endregion Constants

    #region Initialization/Destruction

    public NiosFirmwareManagerProxy(OcaSessionID sessionID) : base(sessionID) { }

    #endregion Initialization/Destruction

    #region Methods

    /// <summary>
    /// Announces the component and the image's length.
    /// </summary>
    public OcaStatus BeginNiosImageUpdate(OcaComponent component, uint length)
    {
      byte[] data = new byte[sizeof(byte) + sizeof(ushort) + sizeof(uint)];
      NetworkBinaryWriter binaryWriter = new NetworkBinaryWriter(data);
      binaryWriter.Write((byte)0x02); // TypeCode
      binaryWriter.Write((ushort)component);
      binaryWriter.Write(length);

      return SendCommand(BEGIN_NIOS_IMAGE_UPDATE_METHODID, data, out _);
    }

    /// <summary>
    /// Has the device fetch the image from the TFTP server at serverAddress.
    /// </summary>
    public OcaStatus AddNiosImageData(OcaComponent component, Ocp1NetworkAddress serverAddress, OcaString fileName)
    {
      byte[] ipAddress = IPAddress.Parse(serverAddress.Address.Value).GetAddressBytes();
      byte[] data = new byte[2 + ipAddress.Length + 2 + 2 + fileName.Value.Length];
      NetworkBinaryWriter binaryWriter = new NetworkBinaryWriter(data);
      binaryWriter.Write((byte)0x04); // TypeCode
      binaryWriter.Write((byte)ipAddress.Length);
      binaryWriter.Write(ipAddress, 0, ipAddress.Length);
      binaryWriter.Write(serverAddress.Port.Value);
      binaryWriter.Write(fileName.Value);

      return SendCommand(ADD_NIOS_IMAGE_DATA_METHODID, data, out _);
    }

    public OcaStatus VerifyNiosImage(DalrenexCrc crc)
    {
      byte[] data = new byte[1 + 4];
      NetworkBinaryWriter binaryWriter = new NetworkBinaryWriter(data);
      binaryWriter.Write((byte)0x01); // TypeCode
      binaryWriter.Write(crc.Value);

      return SendCommand(VERIFY_NIOS_IMAGE_METHODID, data, out _);
    }

    public OcaStatus EndNiosImageData()
    {
      return SendCommand(END_NIOS_IMAGE_UPDATE_METHODID, new byte[] { 0x00 }, out _);
    }

    /// <summary>
    /// The device's state; Error when the request does not succeed.
    /// </summary>
    public NiosFirmwareManagerState GetState()
    {
      byte[] result;
      OcaStatus status = SendCommand(GET_STATE_METHODID, new byte[] { 0x00 }, out result);

      // The answer is the type code, then the state.
      return status == OcaStatus.OK ? (NiosFirmwareManagerState)result[1] : NiosFirmwareManagerState.Error;
    }

    #endregion Methods
  }
}
