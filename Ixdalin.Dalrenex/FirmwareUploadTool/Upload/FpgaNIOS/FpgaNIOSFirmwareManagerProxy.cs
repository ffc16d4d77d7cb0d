/*
 * Drives a device-side NIOS firmware update over OCP by sending commands to the firmware manager
 * class under method IDs 50 to 54. Each public method packs a small payload with
 * NetworkBinaryWriter, starting with a one-byte type code, and sends it through the base proxy's
 * SendCommandWithResponse or SendCommand. The class keeps no state between calls, so nothing here
 * enforces the order of begin, add, verify and end. GetState reads the second byte of the reply as
 * the manager's state.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Oca.HostInterface.Interfaces;
using Ixdalin.CAP.OCP.Data;
using Ixdalin.Dalrenex.Helpers;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.FpgaNIOS
{
    internal sealed class FpgaNIOSFirmwareManagerProxy : Ixdalin.CAP.OCP.Proxies.OcpFirmwareManagerProxy 
    {
        /// <summary>
        /// The same class ID as the base firmware manager, so these extra method IDs reach the same
        /// remote object.
        /// </summary>
        private static readonly OcpClassID FPGANIOSFIRMWAREMANAGER_CLASSID = Ixdalin.CAP.OCP.Proxies.OcpFirmwareManagerProxy.ClassID;

        private const byte FPGANIOSFIRMWAREMANAGER_BEGINNIOSIMAGEUPDATE_METHODID = 50;
        private const byte FPGANIOSFIRMWAREMANAGER_ADDNIOSIMAGEDATA_METHODID = 51;
        private const byte FPGANIOSFIRMWAREMANAGER_VERIFYNIOSIMAGE_METHODID = 52;
        private const byte FPGANIOSFIRMWAREMANAGER_ENDNIOSIMAGEUPDATE_METHODID = 53;
        private const byte GET_STATE = 54;

        /// <summary>
        /// ReadyForTransfer shares the value of Updating (0x10), and ImageTransferFinished shares
        /// the value of Received (0x20), so a cast value prints as either name of the pair.
        /// </summary>
        public enum OcpNiosFirmwareManagerState
        {
            Disabled = 0x0001,
            Offline = 0x0002,
            Operational = 0x0000,
            Error = 0x0004,
            Initializing = 0x0008,
            Updating = 0x0010,
            Received = 0x0020,
            ReadyForTransfer = Updating,
            ImageTransferFinished = Received
        }

        public FpgaNIOSFirmwareManagerProxy(SessionID sessionID) : base(sessionID, false, false) { }

        public OcpStatus BeginNIOSImageUpdate(OcpComponent Component,ulong length)
        {

            // The buffer is 1 + 2*2 + 8 = 13 bytes, but the writes below fill 11 of them, so the
            // last two bytes stay zero.
            byte[] data = new byte[sizeof (byte) + 2*sizeof (ushort) + sizeof (ulong)];
            try
            {
                NetworkBinaryWriter binaryWriter = new NetworkBinaryWriter(data);                
                binaryWriter.Write((byte) 0x02); // TypeCode
                binaryWriter.Write((ushort) Component); // OcpComponent
                binaryWriter.Write(length); 
            }
            catch
            {
                OcfHostInterface.LogError("Failed to send command in BeginNIOSImageUpdate");
            }

            OcpMethodID ocpMethodID = new OcpMethodID(FPGANIOSFIRMWAREMANAGER_CLASSID, FPGANIOSFIRMWAREMANAGER_BEGINNIOSIMAGEUPDATE_METHODID);
            return SendCommandWithResponse(ocpMethodID, data, out _);
        }

        public OcpStatus AddNIOSImageData(IPEndPoint ipEndPoint, String upgradeFileName)
        {
            byte[] ipAddress = ipEndPoint.Address.GetAddressBytes();
            // Only the address comes from the given endpoint; the port always comes from
            // TftpServerHelper.ServerEndPoint. An IPv4 address gives length 4, and an IPv6 address
            // gives 16.
            return AddNIOSImageData((byte)ipAddress.Length, ipAddress, (ushort)TftpServerHelper.ServerEndPoint.Port, upgradeFileName);
        }

        public OcpStatus AddNIOSImageData(byte tftpIpAddressLength,byte[] tftpIpAddress,ushort tftpPort, String upgradeFileName)
        {

            // For an IPv4 server the size is 2 + 4 + 2 + 2 + name length. The type code, address
            // length, address and port use 8 bytes, which leaves the name's character count plus
            // two bytes for the filename field.
            byte[] data = new byte[2 + tftpIpAddressLength + 2 + 2 + upgradeFileName.Length];            
            try
            {
                NetworkBinaryWriter binaryWriter = new NetworkBinaryWriter(data);                
                binaryWriter.Write((byte)0x04); // TypeCode
                binaryWriter.Write(tftpIpAddressLength); // TFTP IP Address Length
                binaryWriter.Write(tftpIpAddress, 0, tftpIpAddress.Length); // TFTP Server IP Address
                binaryWriter.Write(tftpPort); // TFTP Port
                binaryWriter.Write(upgradeFileName); // Filename
            }
            catch
            {
                OcfHostInterface.LogError("Failed to send command in AddNIOSImageData");
            }

            OcpMethodID ocpMethodID = new OcpMethodID(FPGANIOSFIRMWAREMANAGER_CLASSID, FPGANIOSFIRMWAREMANAGER_ADDNIOSIMAGEDATA_METHODID);
            return SendCommandWithResponse(ocpMethodID, data, out _);
        }

        public OcpStatus VerifyNIOSImage(UInt32 crc)
        {
            // One byte for the type code, then the four-byte CRC.
            byte[] data = new byte[1+4];
            try
            {
                NetworkBinaryWriter binaryWriter = new NetworkBinaryWriter(data);                
                binaryWriter.Write((byte)0x01);// TypeCode
                binaryWriter.Write(crc);
            }
            catch
            {
                OcfHostInterface.LogError("Failed to send command in VerifyNIOSImage");
            }

            OcpMethodID ocpMethodID = new OcpMethodID(FPGANIOSFIRMWAREMANAGER_CLASSID, FPGANIOSFIRMWAREMANAGER_VERIFYNIOSIMAGE_METHODID);
            return SendCommandWithResponse(ocpMethodID, data, out _);
        }

        public Boolean EndNIOSImageData()
        {
            OcpMethodID ocpMethodID = new OcpMethodID(FPGANIOSFIRMWAREMANAGER_CLASSID, FPGANIOSFIRMWAREMANAGER_ENDNIOSIMAGEUPDATE_METHODID);

            byte[] para = new byte[1];

            try
            {
                NetworkBinaryWriter binaryWriter = new NetworkBinaryWriter(para);
                binaryWriter.Write((byte)0x00);  //TypeCode              
            }
            catch
            {
                OcfHostInterface.LogError("Failed to send command in EndNIOSImageData");
            }

            // This sends without waiting for a reply payload and returns the base proxy's Boolean
            // result, not an OcpStatus.
            return SendCommand(ocpMethodID, para);
        }

        public OcpNiosFirmwareManagerState GetState()
        {
            byte[] requestdata = new byte[1];
            byte[] retData = null;
            // Stays Error when the command fails, so a failed query can't be told apart from a
            // device that reports Error.
            OcpNiosFirmwareManagerState nios_Fum_State = OcpNiosFirmwareManagerState.Error;

            OcpMethodID ocpMethodID = new OcpMethodID(FPGANIOSFIRMWAREMANAGER_CLASSID, GET_STATE);
            try
            {
                NetworkBinaryWriter binaryWriter = new NetworkBinaryWriter(requestdata);
                binaryWriter.Write((byte)0x00); //TypeCode
            }
            catch
            {
                OcfHostInterface.LogError("Failed to send command in GetState");
            }

            OcpStatus status = SendCommandWithResponse(ocpMethodID, requestdata, out retData);

            if (status == OcpStatus.Success)
            {
                // Index 0 of the reply is skipped. Casting a byte outside the defined values gives
                // an unnamed enum value.
                nios_Fum_State = (OcpNiosFirmwareManagerState)retData[1];
            }
            return nios_Fum_State;

        }

    }

}
