/*
 * Uploads one firmware image to one device as a step-driven state machine. Each call to
 * ExecuteUploadStep runs the method for the current UploadState, and that method chooses the next
 * state. The path runs from subscribing handlers and checking parameters, through an OCP or OCA
 * connection chosen by the device's registration type and the start of the image update, to
 * publishing the image on the shared TFTP server for the device to fetch. It then polls until the
 * transfer ends, verifies the CRC, and either waits for the device to become operational or resets
 * and reconnects it. The connection-lost and discovery handlers update the session IDs and the
 * discovery flag that later steps poll, and the wait timers start at DateTime.MinValue and are set
 * when their step first runs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading;
using Ixdalin.CAP.OCP;
using Ixdalin.CAP.OCP.Data;
using Ixdalin.Dalrenex.DataTypes;
using Ixdalin.Dalrenex.Helpers;
using Ixdalin.Dalrenex.Helpers.Tftp;
using Oca.HostInterface.Interfaces;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.FpgaNIOS
{
  /// <summary>
  /// Subclasses supply the ComponentType to upload and the base image file name; the caller sets
  /// the manager, data, address, port and local address before stepping.
  /// </summary>
  public abstract class NiosUploader : BaseClass, IFirmwareUploadManagerUser
  {
    #region Constants

    /// <summary>
    /// Passed to ObjectDisposedException by every public member once the instance is disposed.
    /// </summary>
    private const string OBJECT_NAME = "Nios1Nios2Uploader";
    private const string IMAGE_FILE_NAME_EXTENSION = ".dnt";
    /// <summary>
    /// Share of the progress bar given to the TFTP transfer; the remaining 0.1 is spread over the
    /// operational wait, so (1 - 0.9) * 100 = 10 points are added on top of 90.
    /// </summary>
    private const double DATA_TRANSPORT_PROGRESS_PART = 0.9; // 90%                              
    /// <summary>
    /// Limit for WaitingForAllDataSent, counted from m_startWaitUpdatingTime.
    /// </summary>
    private const int WAIT_UPDATING_TIME_OUT = 8 * 60 * 1000; // 8 min
    /// <summary>
    /// Limit for WaitforOperational, counted from m_startOperationalTime; for FCS_Controller it is
    /// cut by 6 min, which leaves 3 min.
    /// </summary>
    private const int WAIT_OPERATIONAL_TIME_OUT = 9 * 60 * 1000; // 9 min
    /// <summary>
    /// Limit for the reconnect attempts in WaitForResetFinished, counted from m_startResetTime.
    /// </summary>
    private const int RESET_TIME_OUT = 8 * 60 * 1000; // 8 min
    /// <summary>
    /// Limit for the device to be rediscovered after a reset, counted from
    /// m_startEthernetCableRemovetime.
    /// </summary>
    private const int ETHERNET_CONNECTION_REMOVE_TIME_OUT = 5 * 60 * 1000; // 5 min

    #endregion Constants

    #region Enumerations

    /// <summary>
    /// Members are listed in no execution order; each step method sets the next value itself. A
    /// successful run goes Idle, CheckParameters, Connecting, Starting, SendingData,
    /// WaitingForAllDataSent, VerifyingData, and then on to WaitForStateOperational or Resetting
    /// before Finished.
    /// </summary>
    private enum UploadState
    {
      Idle,
      CheckParameters,
      Connecting,
      Starting,
      SendingData,
      WaitingForAllDataSent,
      VerifyingData,
      WaitForStateOperational,
      Finished,
      /// <summary>
      /// Loops on the same state until the device is rediscovered and a new session reports it
      /// idle, or until a timeout occurs.
      /// </summary>
      WaitingForResetFinished,
      Resetting,
    }
    #endregion Enumerations

    #region Initialization/Destruction

    /// <summary>
    /// The base name becomes the prefix of the per-device file name that SendData registers on the
    /// TFTP server.
    /// </summary>
    protected NiosUploader(string baseImageFileName)
    {
      m_baseImageFileName = baseImageFileName;
    }

    #endregion Initialization/Destruction

    #region BaseClass Members

    /// <summary>
    /// The proxies are disposed only on the disposing path, but their fields are cleared in both
    /// cases; base.Dispose sits in finally, so it still runs if a release above throws.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      try
      {
        if (!Disposed)
        {
          if (disposing && m_firmwareManagerProxy != null)
          {
            m_firmwareManagerProxy.Dispose();
          }

          m_firmwareManagerProxy = null;

          if (disposing && m_ocpFirmwareManagerProxy != null)
          {
            m_ocpFirmwareManagerProxy.Dispose();
          }

          m_ocpFirmwareManagerProxy = null;

          // An upload disposed before its Finished step also releases its sessions and handlers.
          if (disposing)
          {
            Oca.Ocf.OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
            Ixdalin.CAP.OCP.OcpCommandHandlerController.Instance.Disconnect(m_ocpSessionID);
            Ixdalin.CAP.OCP.OcpCommandHandlerController.Instance.ConnectionLost -= OnOcpConnectionLost;
            Oca.Ocf.OcaCommandHandlerController.Instance.ConnectionLost -= OnOcaConnectionLost;
            TftpServerHelper.SessionProgress -= OnSessionProgress;
            TftpServerHelper.SessionFinished -= OnSessionFinished;
            if (m_firmwareUploadManager != null)
            {
              m_firmwareUploadManager.DeviceDiscovered -= OnDeviceDiscovered;
            }
            // The TFTP handlers were removed just above, so a late SessionFinished for this
            // instance no longer reaches the disposed event.
            m_dataTransferFinished.Dispose();
          }
        }
      }
      finally
      {
        base.Dispose(disposing);
      }
    }

    #endregion BaseClass Members

    #region Operation

    /// <summary>
    /// Fails the upload when there is no data or no manager, and otherwise raises the Starting
    /// status and moves to Connecting.
    /// </summary>
    private void CheckParameters()
    {
      bool canBeExecuted = true;

      // A null array and a zero-length array both count as no data.
      if ((m_data == null) || (m_data.Length == 0))
      {
        OcfHostInterface.LogWarning(
          "Warning: No data to be sent to {0}:{1} for component {2}",
          HostOrIpAddress,
          Port,
          ComponentType);

        canBeExecuted = false;
      }

      // The manager is checked only after the data passes, so a failed check logs only one
      // warning.
      if (canBeExecuted && m_firmwareUploadManager == null)
      {
        OcfHostInterface.LogWarning("No firmware upload manager available.");

        canBeExecuted = false;
      }

      if (canBeExecuted)
      {
        // Starting is raised only here; a failed check produces only the Failed status that Finish
        // raises later.
        NotifyUploadStatus(FirmwareUploadStatus.Starting);

        m_uploadState = UploadState.Connecting;
      }
      else
      {
        m_bFailed = true;
        m_uploadState = UploadState.Finished;
      }
    }

    /// <summary>
    /// The registration type was read from the manager in the Idle step and is compared ignoring
    /// case; OCP opens a CAP OCP session, OCA and OCA_SEC open an OCA session, and any other value
    /// fails the upload.
    /// </summary>
    private void Connect()
    {
      if (FirmwareUploadManagerHelpers.REG_TYPE_OCP
      .Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
      {
        // The format yields either "a secure" or "an insecure".
        OcfHostInterface.LogInfo("Trying to make a{0} connection to {1}:{2}", Secure ? " secure" : "n insecure", HostOrIpAddress, Port);

        // The cast keeps only the low 16 bits of Port, so a value such as 65536 would become 0.
        m_ocpSessionID = Ixdalin.CAP.OCP.OcpCommandHandlerController.Instance.Connect(HostOrIpAddress, (ushort)Port, Secure, false, null);

        if (SessionID.INVALID != m_ocpSessionID)
        {
          OcfHostInterface.LogInfo("Connected to {0}:{1} (session = {2})", HostOrIpAddress, Port, m_ocpSessionID);

          m_uploadState = UploadState.Starting;
        }
        else
        {
          m_bFailed = true;
          m_uploadState = UploadState.Finished;
        }
      }
      else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)
      || FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
      {
        OcfHostInterface.LogInfo("Trying to make a{0} connection to {1}:{2}", Secure ? " secure" : "n insecure", HostOrIpAddress, Port);

        // The host string is passed both as the address and as the name. The service browser comes
        // from the manager for this registration type and the device's domain, and the `as` cast
        // yields null when the browser is not an Ocp1ServiceBrowser. CheckParameters has already
        // ensured that the manager is not null.
        Oca.Ocf.OcaConnectParameters connectParams = new Oca.Ocp1.Ocp1ConnectParameters(
          new Oca.Occ.DataTypes.OcaString(HostOrIpAddress),
          ((Oca.Occ.DataTypes.OcaUint16)((ushort)Port)),
          SocketNetworkProtocolType.Tcp,
          m_firmwareUploadManager.GetServiceBrowser(m_registrationType, m_firmwareUploadManager.GetDeviceDomainName(HostOrIpAddress)) as Ocp1ServiceBrowser,
          new Oca.Occ.DataTypes.OcaString(HostOrIpAddress),
          Secure,
          new Oca.Occ.DataTypes.OcaString(m_firmwareUploadManager.PskIdentity));

        m_ocaSessionID = Oca.Ocf.OcaCommandHandlerController.Instance.Connect(FirmwareUploadManagerHelpers.FWUT_OCA_NETWORK_ONO, connectParams);

        // Only a valid session moves on; an Invalid ID ends the upload as failed.
        if (Oca.Occ.DataTypes.Framework.OcaSessionID.Invalid != m_ocaSessionID)
        {
          OcfHostInterface.LogInfo("Connected to {0}:{1} (session = {2})", HostOrIpAddress, Port, m_ocaSessionID);

          m_uploadState = UploadState.Starting;
        }
        else
        {
          m_bFailed = true;
          m_uploadState = UploadState.Finished;
        }
      }
      else
      {
        OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", m_registrationType, HostOrIpAddress, Port);

        m_bFailed = true;
        m_uploadState = UploadState.Finished;
      }
    }

    /// <summary>
    /// Creates the firmware manager proxy for the open session and asks the device to begin a NIOS
    /// image update of m_data.Length bytes; success moves to SendingData.
    /// </summary>
    private void Start()
    {
      if (FirmwareUploadManagerHelpers.REG_TYPE_OCP
      .Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
      {
        m_ocpFirmwareManagerProxy = new FpgaNIOSFirmwareManagerProxy(m_ocpSessionID);
        // The boot version is read for every OCP component but is used only for ImageNIOS_1: a
        // major version of 4 or less selects 6701 and a higher one selects 6869.
        var bootMajorVersion = m_ocpFirmwareManagerProxy.BootMajorVersion;

        if (OcpComponent.ImageNIOS_1 == ComponentType) // NIOS1 bootm in NIOS2
          m_portToUse = (bootMajorVersion <= 4) ? (ushort)6701 : (ushort)6869;

        OcfHostInterface.LogInfo("Starting {0} upload to {1}:{2}", ComponentType, HostOrIpAddress, Port);

        // Logs the same value a second time through the DalrenexComponent enum, so it shows under
        // that enum's name.
        OcfHostInterface.LogInfo("Starting {0} upload to {1}:{2}", (DalrenexComponent)ComponentType, HostOrIpAddress, Port);

        OcpStatus rc = m_ocpFirmwareManagerProxy.BeginNIOSImageUpdate(ComponentType, (ulong)m_data.Length);

        if (rc == OcpStatus.Success)
        {
          m_uploadState = UploadState.SendingData;
        }
        else
        {
          m_bFailed = true;
          m_uploadState = UploadState.Finished;

          OcfHostInterface.LogError(
            "Starting upload {0} on {1}:{2} failed (rc = {3})",
            ComponentType,
            HostOrIpAddress,
            Port,
            rc);
        }
      }
      else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)
      || FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
      {
        m_firmwareManagerProxy = new NiosFirmwareManagerProxy(m_ocaSessionID);

        OcfHostInterface.LogInfo("Starting {0} upload to {1}:{2}", ComponentType, HostOrIpAddress, Port);

        // The component is passed through ushort into OcaComponent, which depends on the two enums
        // sharing numeric values.
        Oca.Occ.DataTypes.Framework.OcaStatus rc = m_firmwareManagerProxy.BeginNiosImageUpdate(
          (Oca.Occ.DataTypes.Management.OcaComponent)(ushort)ComponentType,
          (uint)m_data.Length);

        if (rc == Oca.Occ.DataTypes.Framework.OcaStatus.OK)
        {
          m_uploadState = UploadState.SendingData;
        }
        else
        {
          m_bFailed = true;
          m_uploadState = UploadState.Finished;

          OcfHostInterface.LogError("Error: Starting upload {0} on {1}:{2} failed", ComponentType, HostOrIpAddress, Port);
        }
      }
      else
      {
        OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", m_registrationType, HostOrIpAddress, Port);

        m_bFailed = true;
        m_uploadState = UploadState.Finished;
      }
    }

    /// <summary>
    /// Starts the shared TFTP server on the local address, publishes the image under a per-device
    /// name, and tells the device where to fetch it; any failure ends the upload.
    /// </summary>
    private void SendData()
    {
      // The port is 0 unless Start chose one for ImageNIOS_1 over OCP.
      bool canBeExecuted = TftpServerHelper.StartUsingServer(m_localIPAddress, 5, m_portToUse);

      if (canBeExecuted)
      {
        TftpServerHelper.SessionProgress += OnSessionProgress;
        TftpServerHelper.SessionFinished += OnSessionFinished;

        // Finish stops the server and removes these handlers only when this flag is set, so an
        // uploader that never started the server does not release it.
        m_bTftpServerInUse = true;
      }
      else
      {
        OcfHostInterface.LogError(
          "Error: Uploading could not be started for {0} on {1}:{2}. TFTP server not available.",
          ComponentType,
          HostOrIpAddress,
          Port);
      }

      if (canBeExecuted)
      {
        m_imageFileName = m_baseImageFileName + HostOrIpAddress.Replace('.', '_').Replace(':', '_') + IMAGE_FILE_NAME_EXTENSION;

        canBeExecuted = TftpServerHelper.AddData(m_imageFileName, m_data);

        OcfHostInterface.LogInfo("Registered file '{0}' in TFTP server", m_imageFileName);
      }

      if (canBeExecuted)
      {
        OcfHostInterface.LogInfo("Starting {0} upload to {1}:{2}", ComponentType, HostOrIpAddress, Port);

        // These OCA values are built from the server's bound endpoint, which can differ from the
        // requested port when that port was 0; the OCP branch passes the endpoint directly.
        Oca.Occ.DataTypes.OcaUint16 serverPort = (Oca.Occ.DataTypes.OcaUint16)(ushort)TftpServerHelper.ServerEndPoint.Port;
        Oca.Occ.DataTypes.OcaString serverIpAddress = new Oca.Occ.DataTypes.OcaString(TftpServerHelper.ServerEndPoint.Address.ToString());
        Oca.Ocp1.Ocp1NetworkAddress netAddress = new Oca.Ocp1.Ocp1NetworkAddress(serverIpAddress, serverPort);
        Oca.Occ.DataTypes.OcaString fileName = new Oca.Occ.DataTypes.OcaString(m_imageFileName);

        if (FirmwareUploadManagerHelpers.REG_TYPE_OCP
        .Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
        {
          OcfHostInterface.LogInfo("Starting {0} upload to {1}:{2}", ComponentType, HostOrIpAddress, Port);

          Ixdalin.CAP.OCP.Data.OcpStatus rc = m_ocpFirmwareManagerProxy.AddNIOSImageData(
            TftpServerHelper.ServerEndPoint,
            m_imageFileName);

          if (rc != OcpStatus.Success)
          {
            canBeExecuted = false;

            OcfHostInterface.LogError(
              "Error: Uploading could not be started for {0} on {1}:{2}. Start request return code {3}",
              ComponentType,
              HostOrIpAddress,
              Port,
              rc);
          }
        }
        else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)
        || FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
        {
          Oca.Occ.DataTypes.Framework.OcaStatus rc = m_firmwareManagerProxy.AddNiosImageData(
            (Oca.Occ.DataTypes.Management.OcaComponent)(ushort)ComponentType,
            netAddress,
            fileName);

          if (rc != Oca.Occ.DataTypes.Framework.OcaStatus.OK)
          {
            canBeExecuted = false;

            OcfHostInterface.LogError(
              "Error: Uploading could not be started for {0} on {1}:{2}. Start request return code {3}",
              ComponentType,
              HostOrIpAddress,
              Port,
              rc);
          }
        }
        else
        {
          OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", m_registrationType, HostOrIpAddress, Port);

          m_bFailed = true;
          m_uploadState = UploadState.Finished;
        }
      }

      // Every earlier failure, whether in the server start, the file registration or the device
      // request, ends here as a failed upload.
      if (canBeExecuted)
      {
        m_uploadState = UploadState.WaitingForAllDataSent;
      }
      else
      {
        m_bFailed = true;
        m_uploadState = UploadState.Finished;
      }
    }

    /// <summary>
    /// Polls the device on each step while the device pulls the image. Ready-for-transfer without
    /// the Error flag keeps the state and sleeps 5 s, and transfer-finished without the Error flag
    /// moves to VerifyingData. Any other state, including one with the Error flag, returns
    /// unchanged and is polled again until the session is lost or 8 min pass.
    /// </summary>
    private void WaitingForAllDataSent()
    {
      if (FirmwareUploadManagerHelpers.REG_TYPE_OCP
      .Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
      {
        // The first entry starts the timer. WaitforOperational also measures its progress from
        // this same start.
        if (m_startWaitUpdatingTime == DateTime.MinValue)
          m_startWaitUpdatingTime = DateTime.Now;

        DateTime now = DateTime.Now;

        // OnOcpConnectionLost invalidates this ID, so a dropped link during the transfer fails the
        // upload on the next step.
        if (Ixdalin.CAP.OCP.OcpCommandHandlerController.Instance.IsSessionIDValid(m_ocpSessionID))
        {
          TimeSpan spentTime = now - m_startWaitUpdatingTime;

          if (spentTime.TotalMilliseconds <= WAIT_UPDATING_TIME_OUT)
          {
            FpgaNIOSFirmwareManagerProxy.OcpNiosFirmwareManagerState state;

            state = m_ocpFirmwareManagerProxy.GetState();

            // The bitwise tests match a flag even when other flags are set, as long as the Error
            // flag is clear.
            if ((state & FpgaNIOSFirmwareManagerProxy.OcpNiosFirmwareManagerState.ReadyForTransfer)
            == FpgaNIOSFirmwareManagerProxy.OcpNiosFirmwareManagerState.ReadyForTransfer
            && (state & FpgaNIOSFirmwareManagerProxy.OcpNiosFirmwareManagerState.Error)
            != FpgaNIOSFirmwareManagerProxy.OcpNiosFirmwareManagerState.Error)
            {
              OcfHostInterface.LogInfo("Device state on {0}:{1} now {2}", HostOrIpAddress, Port, state);

              m_uploadState = UploadState.WaitingForAllDataSent;
              // Blocks the calling thread, which also delays every other step of this uploader.
              Thread.Sleep(5000);
            }
            else if ((state & FpgaNIOSFirmwareManagerProxy.OcpNiosFirmwareManagerState.ImageTransferFinished)
            == FpgaNIOSFirmwareManagerProxy.OcpNiosFirmwareManagerState.ImageTransferFinished
            && (state & FpgaNIOSFirmwareManagerProxy.OcpNiosFirmwareManagerState.Error)
           != FpgaNIOSFirmwareManagerProxy.OcpNiosFirmwareManagerState.Error)
            {
              OcfHostInterface.LogInfo("Device state on {0}:{1} now {2}", HostOrIpAddress, Port, state);

              m_uploadState = UploadState.VerifyingData;
            }

            // Returning here skips the failure code below; the OCP branch reaches it both when the
            // session is invalid and on timeout.
            return;
          }
        }

        m_bFailed = true;
        m_uploadState = UploadState.Finished;

        OcfHostInterface.LogError("Device not in updating state to upload {0} on {1}:{2}", ComponentType, HostOrIpAddress, Port);

        return;
      }
      else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)
      || FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
      {
        if (m_startWaitUpdatingTime == DateTime.MinValue)
          m_startWaitUpdatingTime = DateTime.Now;

        DateTime now = DateTime.Now;

        if (Oca.Ocf.OcaCommandHandlerController.Instance.IsSessionIDValid(m_ocaSessionID))
        {
          TimeSpan spentTime = now - m_startWaitUpdatingTime;

          if (spentTime.TotalMilliseconds <= WAIT_UPDATING_TIME_OUT)
          {
            NiosFirmwareManagerState state;

            state = m_firmwareManagerProxy.GetState();

            if ((state & NiosFirmwareManagerState.ReadyForTransfer) == NiosFirmwareManagerState.ReadyForTransfer
            && (state & NiosFirmwareManagerState.Error) != NiosFirmwareManagerState.Error)
            {
              m_uploadState = UploadState.WaitingForAllDataSent;
              Thread.Sleep(5000);
            }
            else if ((state & NiosFirmwareManagerState.ImageTransferFinished) == NiosFirmwareManagerState.ImageTransferFinished
            && (state & NiosFirmwareManagerState.Error) != NiosFirmwareManagerState.Error)
            {
              OcfHostInterface.LogInfo("Device state on {0}:{1} now {2}", HostOrIpAddress, Port, state);

              m_uploadState = UploadState.VerifyingData;
            }

            return;
          }

          // The OCA branch separates the timeout from the invalid-session failure below only in
          // its log text.
          m_bFailed = true;
          m_uploadState = UploadState.Finished;

          OcfHostInterface.LogError("Error: Device not in updating state to upload {0} on {1}:{2}", ComponentType, HostOrIpAddress, Port);

          return;
        }

        m_bFailed = true;
        m_uploadState = UploadState.Finished;

        OcfHostInterface.LogError("Error: Device not in updating state to upload {0} on {1}:{2} : Invalid Session ID", ComponentType, HostOrIpAddress, Port);

        return;
      }
      else
      {
        OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", m_registrationType, HostOrIpAddress, Port);

        m_bFailed = true;
        m_uploadState = UploadState.Finished;
      }
    }

    /// <summary>
    /// Sends the stored CRC for the device to check against the received image. On success,
    /// FPGA_NIOS2_Combined moves to WaitForStateOperational and every other component moves to
    /// Resetting.
    /// </summary>
    private void VerifyData()
    {
      if (FirmwareUploadManagerHelpers.REG_TYPE_OCP
      .Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
      {
        OcfHostInterface.LogInfo("Verifying {0} image on {1}:{2}", ComponentType, HostOrIpAddress, Port);

        var rc = m_ocpFirmwareManagerProxy.VerifyNIOSImage(m_crc);

        if (rc != OcpStatus.Success)
        {
          m_bFailed = true;
          m_uploadState = UploadState.Finished;

          OcfHostInterface.LogError(
            "Error: Verification of {0} for {1} to {2}:{3} failed. Result = {4}",
            ComponentType,
            ComponentType,
            HostOrIpAddress,
            Port,
            rc);
        }
        else
        {
          if (OcpComponent.FPGA_NIOS2_Combined == ComponentType)
          {
            m_uploadState = UploadState.WaitForStateOperational;
          }
          else
          {
            m_uploadState = UploadState.Resetting;
          }
        }
      }
      else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)
      || FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
      {
        OcfHostInterface.LogInfo("Verifying {0} image on {1}:{2}", ComponentType, HostOrIpAddress, Port);

        // OCA needs the CRC wrapped in DalrenexCrc, while OCP takes the raw uint.
        DalrenexCrc crc = new DalrenexCrc(m_crc);
        Oca.Occ.DataTypes.Framework.OcaStatus rc = m_firmwareManagerProxy.VerifyNiosImage(crc);

        if (rc != Oca.Occ.DataTypes.Framework.OcaStatus.OK)
        {
          m_bFailed = true;
          m_uploadState = UploadState.Finished;

          OcfHostInterface.LogError(
            "Error: Verification of {0} for {1} to {2}:{3} failed. Result = {4}",
            ComponentType,
            ComponentType,
            HostOrIpAddress,
            Port,
            rc);
        }
        else
        {
          if (OcpComponent.FPGA_NIOS2_Combined == ComponentType)
          {
            m_uploadState = UploadState.WaitForStateOperational;
          }
          else
          {
            m_uploadState = UploadState.Resetting;
          }
        }
      }
      else
      {
        OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", m_registrationType, HostOrIpAddress, Port);

        m_bFailed = true;
        m_uploadState = UploadState.Finished;
      }
    }

    /// <summary>
    /// Uses two clocks. Progress is measured from m_startWaitUpdatingTime, and the polling timeout
    /// from m_startOperationalTime, which is set on first entry. A state of 0 or Disabled finishes
    /// the upload. Error fails only FPGA_NIOS2_Combined, and any other state sleeps 10 s and polls
    /// again. On timeout, FCS and bootloader components go on to Resetting.
    /// </summary>
    private void WaitforOperational()
    {
      DateTime now = DateTime.Now;
      double timeOutReduction = 0;
      if (m_startOperationalTime == DateTime.MinValue)
      { m_startOperationalTime = DateTime.Now; }
      // For FCS_Controller, 540000 - 360000 = 180000 ms becomes the limit used for both the
      // progress and the timeout.
      if (OcpComponent.FCS_Controller == ComponentType)
      {

        timeOutReduction = 6 * 60 * 1000; // 6 min
      }

      var spentUpdateTime = now - m_startWaitUpdatingTime;
      if (spentUpdateTime.TotalMilliseconds <= WAIT_OPERATIONAL_TIME_OUT - timeOutReduction)
      {
        var updateProgressPercentage = 0.0;

        if (OcpComponent.FPGA_NIOS2_Combined == ComponentType || OcpComponent.FPGA_NIOS1_Combined == ComponentType)
        {
          // Example for the combined images, with a limit of 540000 ms and a divisor of 270000: at
          // 135000 ms the result is 0.1 * 100 * 0.5 = 5, giving 95; from 270000 ms on it is capped
          // at 10, giving 100. Any other component not matched here stays at 0.0.
          updateProgressPercentage = Math.Round(Math.Min((1 - DATA_TRANSPORT_PROGRESS_PART) * 100 * ((now - m_startWaitUpdatingTime).TotalMilliseconds / ((WAIT_OPERATIONAL_TIME_OUT - timeOutReduction) / 2.0)), (1 - DATA_TRANSPORT_PROGRESS_PART) * 100), 0) + 90;
        }
        else if (OcpComponent.Bootloader_NIOS1 == ComponentType || OcpComponent.FCS_Controller == ComponentType)
        {
          // Example for the bootloader, with a divisor of 540000 / 1.5 = 360000: at 180000 ms the
          // result is 0.1 * 95 * 0.5 = 4.75, which rounds to 5 and gives 95. The cap of 9.5 rounds
          // to even, giving 10 and so 100.
          updateProgressPercentage = Math.Round(Math.Min((1 - DATA_TRANSPORT_PROGRESS_PART) * 95 * ((now - m_startWaitUpdatingTime).TotalMilliseconds / ((WAIT_OPERATIONAL_TIME_OUT - timeOutReduction) / 1.5)), (1 - DATA_TRANSPORT_PROGRESS_PART) * 95), 0) + 90;
        }
        // Notifies only on a change, so repeated polls that land on the same rounded value raise
        // no event.
        if (updateProgressPercentage != m_latestKnownProgressPercentage)
        {
          m_latestKnownProgressPercentage = updateProgressPercentage;
          NotifyUploadProgress(updateProgressPercentage);
        }
      }

      var spentReconnectionTime = now - m_startOperationalTime;
      if (spentReconnectionTime.TotalMilliseconds <= (WAIT_OPERATIONAL_TIME_OUT - timeOutReduction))
      {
        if (FirmwareUploadManagerHelpers.REG_TYPE_OCP
        .Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
        {
          FpgaNIOSFirmwareManagerProxy.OcpNiosFirmwareManagerState state;

          state = m_ocpFirmwareManagerProxy.GetState();

          // A state of 0 or exactly Disabled is taken as the device having restarted into normal
          // operation.
          if ((state == 0)
          || (FpgaNIOSFirmwareManagerProxy.OcpNiosFirmwareManagerState.Disabled == state)
          )
          {
            m_uploadState = UploadState.Finished;

            OcfHostInterface.LogInfo("Device on {0}:{1} restarted correctly", HostOrIpAddress, Port);
          }
          else if ((OcpComponent.FPGA_NIOS2_Combined == ComponentType)
          && (state == FpgaNIOSFirmwareManagerProxy.OcpNiosFirmwareManagerState.Error))
          {
            m_bFailed = true;
            m_uploadState = UploadState.Finished;
          }
          else
          {
            Thread.Sleep(10000);
          }
        }
        else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)
        || FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
        {
          NiosFirmwareManagerState state;

          state = m_firmwareManagerProxy.GetState();

          if ((state == 0
          || (NiosFirmwareManagerState.Disabled == state)))
          {
            m_uploadState = UploadState.Finished;

            OcfHostInterface.LogInfo("Device on {0}:{1} restarted correctly", HostOrIpAddress, Port);
          }
          else if ((OcpComponent.FPGA_NIOS2_Combined == ComponentType)
          && (state == NiosFirmwareManagerState.Error))
          {
            m_bFailed = true;
            m_uploadState = UploadState.Finished;
          }
          else
          {
            Thread.Sleep(10000);
          }
        }
        else
        {
          OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", m_registrationType, HostOrIpAddress, Port);

          m_bFailed = true;
          m_uploadState = UploadState.Finished;
        }
      }
      else
      {
        // When the wait expires, FCS and bootloader components move on to a reset; for any other
        // component the upload has failed.
        if (OcpComponent.FCS_Controller == ComponentType || OcpComponent.Bootloader_NIOS1 == ComponentType)
        {
          m_uploadState = UploadState.Resetting;
        }
        else
        {
          m_bFailed = true;
          m_uploadState = UploadState.Finished;
        }
      }
    }

    /// <summary>
    /// Once no session is left, ends the image data on whichever proxy exists, disposes it, and
    /// disconnects any session still marked valid. It then asks the manager to reconfirm the
    /// device's service so that discovery can see it again, and moves to WaitingForResetFinished.
    /// </summary>
    private void Reset()
    {
      // While a session is still open, the reset only waits 10 s and clears the discovery flag,
      // then returns; the real reset runs only after the connection-lost handler has
      // invalidated the session, which ties progress to the device dropping the link.
      if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)
      || FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
      {
        if (m_ocaSessionID != Oca.Occ.DataTypes.Framework.OcaSessionID.Invalid)
        {
          Thread.Sleep(10000);
          // Clearing the flag makes WaitForResetFinished wait for a fresh Added event after the
          // device restarts.
          m_DeviceDiscovered = false;
          return;
        }

      }
      else if (FirmwareUploadManagerHelpers.REG_TYPE_OCP.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)
      && m_ocpSessionID != SessionID.INVALID)
      {
        Thread.Sleep(10000);
        m_DeviceDiscovered = false;
        return;
      }


      if (m_firmwareManagerProxy != null)
      {
        OcfHostInterface.LogInfo("Resetting device on {0}:{1}", HostOrIpAddress, Port);

        m_firmwareManagerProxy.EndNiosImageData();
      }

      if (m_firmwareManagerProxy != null)
      {
        m_firmwareManagerProxy.Dispose();

        m_firmwareManagerProxy = null;
      }

      // force device offline
      if (m_ocpFirmwareManagerProxy != null)
      {
        OcfHostInterface.LogInfo("Resetting device on {0}:{1}", HostOrIpAddress, Port);

        m_ocpFirmwareManagerProxy.EndNIOSImageData();
      }

      if (m_ocpFirmwareManagerProxy != null)
      {
        m_ocpFirmwareManagerProxy.Dispose();

        m_ocpFirmwareManagerProxy = null;
      }

      // Each check disconnects and resets only an ID still marked valid, so WaitForResetFinished
      // starts its reconnects from Invalid IDs.
      if (Oca.Occ.DataTypes.Framework.OcaSessionID.Invalid != m_ocaSessionID)
      {
        Oca.Ocf.OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
        m_ocaSessionID = Oca.Occ.DataTypes.Framework.OcaSessionID.Invalid;
      }

      if (SessionID.INVALID != m_ocpSessionID)
      {
        Ixdalin.CAP.OCP.OcpCommandHandlerController.Instance.Disconnect(m_ocpSessionID);
        m_ocpSessionID = SessionID.INVALID;
      }

      if (m_firmwareUploadManager != null)
      {
        string regType = m_firmwareUploadManager.GetDeviceRegistrationType(HostOrIpAddress);
        string domainName = m_firmwareUploadManager.GetDeviceDomainName(HostOrIpAddress);

        OcfHostInterface.LogInfo("Reconfirm service with information _{0}_{1}_{2}", HostOrIpAddress, regType, domainName);

        // The reconfirm request is sent only when both the registration type and the domain name
        // are known.
        if (!String.IsNullOrEmpty(regType) && !String.IsNullOrEmpty(domainName))
        {
          m_firmwareUploadManager.ReconfirmService(HostOrIpAddress, regType, domainName);
        }
      }
      else
      {
        OcfHostInterface.LogInfo("firmware upload manager not available to reconfirm");
      }

      m_uploadState = UploadState.WaitingForResetFinished;
    }

    /// <summary>
    /// Not called by any state.
    /// </summary>
    private void Update_ProgressStatus()
    {
      DateTime now = DateTime.Now;
      double timeOutReduction = 0;

      if (OcpComponent.FCS_Controller == ComponentType)
      {
        timeOutReduction = 6 * 60 * 1000; // 6 min
      }

      var spentUpdateTime = now - m_startWaitUpdatingTime;
      var totalTimeDurationMilliSec = spentUpdateTime.TotalMilliseconds;
      double updateProgressPercentage = 0.0;

      if (OcpComponent.Bootloader_NIOS1 == ComponentType || OcpComponent.FCS_Controller == ComponentType)
      {
        if (totalTimeDurationMilliSec < (WAIT_OPERATIONAL_TIME_OUT - timeOutReduction))
        {
          updateProgressPercentage = ProgressCalculator.CalculateAsymptoticProgress(
              DATA_TRANSPORT_PROGRESS_PART, 94.1, totalTimeDurationMilliSec, (WAIT_OPERATIONAL_TIME_OUT - timeOutReduction));
        }
      }

      if (updateProgressPercentage != m_latestKnownProgressPercentage)
      {
        m_latestKnownProgressPercentage = updateProgressPercentage;
        NotifyUploadProgress(updateProgressPercentage);
      }
    }

    /// <summary>
    /// Waits for the device to return after a reset. The registration type and domain are read
    /// again on every call. Nothing else happens until the discovery flag is set, and then one
    /// reconnect attempt is made per call, trying the host name with '_' and '-' swapped. An idle
    /// state finishes the upload, and any other state goes back to WaitForStateOperational.
    /// </summary>
    private void WaitForResetFinished()
    {
      bool bRetrySending = false;
      string retryIP = null;

      m_registrationType = m_firmwareUploadManager.GetDeviceRegistrationType(HostOrIpAddress);
      m_domainName = m_firmwareUploadManager.GetDeviceDomainName(HostOrIpAddress);


      // The undiscovered wait counts from the first call that found the flag clear and is not
      // restarted, so later gaps add to the same 5 min budget.
      if (m_DeviceDiscovered == false)
      {
        if (m_startEthernetCableRemovetime == DateTime.MinValue)
        {
          m_startEthernetCableRemovetime = DateTime.Now;
        }
        DateTime now = DateTime.Now;
        TimeSpan spentTime = now - m_startEthernetCableRemovetime;

        if (spentTime.TotalMilliseconds >= ETHERNET_CONNECTION_REMOVE_TIME_OUT)
        {
          OcfHostInterface.LogError(
             " ETHERNET REMOVE TOMEOUT : Failed",
             m_registrationType,
             HostOrIpAddress,
             Port);
          m_bFailed = true;
          m_uploadState = UploadState.Finished;
        }
        // The 5 s sleep also runs after the timeout has set Finished, before the step returns.
        Thread.Sleep(5000);
        return;
      }

      if (FirmwareUploadManagerHelpers.REG_TYPE_OCP
      .Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
      {
        if (m_startResetTime == DateTime.MinValue)
        {
          m_startResetTime = DateTime.Now;
        }

        // The port is read again before each attempt, since the restarted device may advertise a
        // different one.
        Port = m_firmwareUploadManager.GetDevicePort(m_hostOrIpAddress);

        DateTime now = DateTime.Now;

        TimeSpan spentTime = now - m_startResetTime;

        if (spentTime.TotalMilliseconds <= RESET_TIME_OUT)
        {
          // Three spellings are tried in turn. For example, "dev_a-b" is tried as given, then as
          // "dev-a-b", then as "dev_a_b". A name that has neither character repeats the same
          // address.
          m_ocpSessionID = Ixdalin.CAP.OCP.OcpCommandHandlerController.Instance.Connect(HostOrIpAddress, (ushort)Port, Secure, false, null);

          if (SessionID.INVALID == m_ocpSessionID)
          {

            retryIP = HostOrIpAddress.Replace('_', '-');

            m_ocpSessionID = Ixdalin.CAP.OCP.OcpCommandHandlerController.Instance.Connect(retryIP, (ushort)Port, Secure, false, null);
            bRetrySending = true;
          }

          if (SessionID.INVALID == m_ocpSessionID)
          {

            retryIP = HostOrIpAddress.Replace('-', '_');

            m_ocpSessionID = Ixdalin.CAP.OCP.OcpCommandHandlerController.Instance.Connect(retryIP, (ushort)Port, Secure, false, null);
            bRetrySending = true;
          }

          // bRetrySending is set once the first attempt fails, and retryIP holds the last spelling
          // tried, which is the one that connected.
          if (SessionID.INVALID != m_ocpSessionID)
          {
            m_ocpFirmwareManagerProxy = new FpgaNIOSFirmwareManagerProxy(m_ocpSessionID);

            var state = m_ocpFirmwareManagerProxy.GetState();

            if ((state == 0)
           || (FpgaNIOSFirmwareManagerProxy.OcpNiosFirmwareManagerState.Disabled == state)
            )
            {

              // Later status events and logs then use the spelling that connected.
              if (bRetrySending == true) { HostOrIpAddress = retryIP; }

              NotifyUploadProgress(100);

              m_uploadState = UploadState.Finished;

              OcfHostInterface.LogInfo("Device on {0}:{1} restarted correctly", HostOrIpAddress, Port);
            }
            else
            {
              // Going back to WaitForStateOperational keeps any m_startOperationalTime already
              // set, so that wait does not start over.
              Thread.Sleep(10000);
              m_uploadState = UploadState.WaitForStateOperational;
            }

            return;
          }

          // With no session, the state stays WaitingForResetFinished, so the next call retries
          // until RESET_TIME_OUT.
          if (m_firmwareManagerProxy != null)
          {
            m_firmwareManagerProxy.Dispose();

            m_firmwareManagerProxy = null;
          }

          Ixdalin.CAP.OCP.OcpCommandHandlerController.Instance.Disconnect(m_ocpSessionID);
          m_ocpSessionID = SessionID.INVALID;
          return;
        }

        // Reached only after RESET_TIME_OUT has passed since the first reconnect attempt.
        m_bFailed = true;
        m_uploadState = UploadState.Finished;

        OcfHostInterface.LogError("Error: OCP : Could not reconnect after upload {0} on {1}:{2}", ComponentType, HostOrIpAddress, Port);

        return;
      }

      if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)
      || FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
      {
        if (m_startResetTime == DateTime.MinValue)
        {
          m_startResetTime = DateTime.Now;
        }

        DateTime now = DateTime.Now;

        TimeSpan spentTime = now - m_startResetTime;

        if (spentTime.TotalMilliseconds <= RESET_TIME_OUT)
        {
          Ixdalin.Dalrenex.HostInterface.Interfaces.DalrenexServiceBrowser serviceBrowser = null;

          // This default identity and a null service browser are used only when no manager is set.
          string pskIdentity = Ixdalin.Dalrenex.HostInterface.Interfaces.DalrenexHostInterface.DefaultPskIdentity;

          if (m_firmwareUploadManager != null)
          {
            serviceBrowser = m_firmwareUploadManager.GetServiceBrowser(m_registrationType, m_domainName) as Ixdalin.Dalrenex.HostInterface.Interfaces.DalrenexServiceBrowser;
            pskIdentity = m_firmwareUploadManager.PskIdentity;
          }
          else
          {
            OcfHostInterface.LogWarning("Firmware manager == NULL");
          }

          Oca.Ocf.OcaConnectParameters connectParams = new Oca.Ocp1.Ocp1ConnectParameters(
            new Oca.Occ.DataTypes.OcaString(HostOrIpAddress),
            ((Oca.Occ.DataTypes.OcaUint16)((ushort)Port)),
            SocketNetworkProtocolType.Tcp,
          serviceBrowser,
            new Oca.Occ.DataTypes.OcaString(HostOrIpAddress),
            Secure,
            new Oca.Occ.DataTypes.OcaString(pskIdentity));

          m_ocaSessionID = Oca.Ocf.OcaCommandHandlerController.Instance.Connect(FirmwareUploadManagerHelpers.FWUT_OCA_NETWORK_ONO, connectParams);

          if (Oca.Occ.DataTypes.Framework.OcaSessionID.Invalid == m_ocaSessionID)
          {           
            retryIP = HostOrIpAddress.Replace('_', '-');
            // The retry changes only the address argument; the name argument remains the original
            // HostOrIpAddress.
            connectParams = new Oca.Ocp1.Ocp1ConnectParameters(
                new Oca.Occ.DataTypes.OcaString(retryIP),
                ((Oca.Occ.DataTypes.OcaUint16)((ushort)Port)),
                SocketNetworkProtocolType.Tcp,
              serviceBrowser,
                new Oca.Occ.DataTypes.OcaString(HostOrIpAddress),
                Secure,
                new Oca.Occ.DataTypes.OcaString(pskIdentity));

            m_ocaSessionID = Oca.Ocf.OcaCommandHandlerController.Instance.Connect(FirmwareUploadManagerHelpers.FWUT_OCA_NETWORK_ONO, connectParams);
            bRetrySending = true;
          }

          if (Oca.Occ.DataTypes.Framework.OcaSessionID.Invalid == m_ocaSessionID)
          {           
            retryIP = HostOrIpAddress.Replace('-', '_');
            connectParams = new Oca.Ocp1.Ocp1ConnectParameters(
                new Oca.Occ.DataTypes.OcaString(retryIP),
                ((Oca.Occ.DataTypes.OcaUint16)((ushort)Port)),
                SocketNetworkProtocolType.Tcp,
              serviceBrowser,
                new Oca.Occ.DataTypes.OcaString(HostOrIpAddress),
                Secure,
                new Oca.Occ.DataTypes.OcaString(pskIdentity));

            m_ocaSessionID = Oca.Ocf.OcaCommandHandlerController.Instance.Connect(FirmwareUploadManagerHelpers.FWUT_OCA_NETWORK_ONO, connectParams);
            bRetrySending = true;
          }

          if (Oca.Occ.DataTypes.Framework.OcaSessionID.Invalid != m_ocaSessionID)
          {
            m_firmwareManagerProxy = new NiosFirmwareManagerProxy(m_ocaSessionID);

            NiosFirmwareManagerState state = m_firmwareManagerProxy.GetState();

            if (state == 0
            || (NiosFirmwareManagerState.Disabled == state))
            {

              if (bRetrySending == true) { HostOrIpAddress = retryIP; }
              NotifyUploadProgress(100);

              m_uploadState = UploadState.Finished;

              OcfHostInterface.LogInfo("Device on {0}:{1} restarted correctly", HostOrIpAddress, Port);
            }
            else
            {
              Thread.Sleep(10000);
              m_uploadState = UploadState.WaitForStateOperational;
            }

            return;
          }

          if (m_firmwareManagerProxy != null)
          {
            m_firmwareManagerProxy.Dispose();

            m_firmwareManagerProxy = null;
          }

          Oca.Ocf.OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
          m_ocaSessionID = Oca.Occ.DataTypes.Framework.OcaSessionID.Invalid;
          if (m_firmwareUploadManager != null)
          {
            // The OCA branch reads the port again after a failed attempt, so the next call
            // connects with the current value.
            Port = m_firmwareUploadManager.GetDevicePort(m_hostOrIpAddress);
          }

          return;
        }

        m_bFailed = true;
        m_uploadState = UploadState.Finished;

        OcfHostInterface.LogError("Error: OCA : Could not reconnect after upload {0} on {1}:{2}", ComponentType, HostOrIpAddress, Port);

        return;
      }

      OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", m_registrationType, HostOrIpAddress, Port);
      m_bFailed = true;
      m_uploadState = UploadState.Finished;
    }

    /// <summary>
    /// Removes the image from the TFTP server, stops using the server only if this uploader started
    /// it, disposes the proxies and disconnects any valid sessions. It then raises Failed, or
    /// raises Finished followed by 100% progress.
    /// </summary>
    private void Finish()
    {
      if (m_imageFileName != null)
      {
        TftpServerHelper.RemoveData(m_imageFileName);

        OcfHostInterface.LogInfo("Removed file '{0}' from TFTP server", m_imageFileName);
      }

      if (m_bTftpServerInUse)
      {
        TftpServerHelper.SessionFinished -= OnSessionFinished;
        TftpServerHelper.SessionProgress -= OnSessionProgress;
        TftpServerHelper.StopUsingServer();
      }

      if (m_firmwareManagerProxy != null)
      {
        m_firmwareManagerProxy.Dispose();

        m_firmwareManagerProxy = null;
      }

      if (Oca.Occ.DataTypes.Framework.OcaSessionID.Invalid != m_ocaSessionID)
      {
        Oca.Ocf.OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
        m_ocaSessionID = Oca.Occ.DataTypes.Framework.OcaSessionID.Invalid;
      }

      if (m_ocpFirmwareManagerProxy != null)
      {
        m_ocpFirmwareManagerProxy.Dispose();

        m_ocpFirmwareManagerProxy = null;
      }

      if (SessionID.INVALID != m_ocpSessionID)
      {
        Ixdalin.CAP.OCP.OcpCommandHandlerController.Instance.Disconnect(m_ocpSessionID);
        m_ocpSessionID = SessionID.INVALID;
      }

      if (m_bFailed)
      {
        NotifyUploadStatus(FirmwareUploadStatus.Failed);
      }
      else
      {
        NotifyUploadStatus(FirmwareUploadStatus.Finished);

        NotifyUploadProgress(100.0);
      }
    }

    private void NotifyUploadStatus(FirmwareUploadStatus status)
    {
      // Copying the delegate first keeps a concurrent unsubscribe from emptying it between the
      // null check and the call.
      var handler = UploadStatus;
      if (handler != null)
      {
        handler(this, new UploadEventArgs(ComponentType, HostOrIpAddress, Port, status));
      }
    }

    private void NotifyUploadProgress(double progress)
    {
      var handler = UploadProgress;
      if (handler != null)
      {
        handler(this, new ProgressEventArgs(ComponentType, HostOrIpAddress, Port, progress));
      }
    }

    /// <summary>
    /// The server is shared, so only this uploader's file is reported, with its raw TFTP
    /// percentage. Values of 99 and above are held back, leaving 100 to the end of the upload.
    /// </summary>
    private void OnSessionProgress(object sender, TftpProgressEventArgs e)
    {
      if (e.FileName.Equals(m_imageFileName) && (e.Progress < 99))
      {
        NotifyUploadProgress(e.Progress);
      }
    }

    private void OnSessionFinished(object sender, TftpFinishedEventArgs e)
    {
      if (e.FileName.Equals(m_imageFileName))
      {
        m_dataTransferFinishedState = e.State;

        // The finished state and signal are recorded, though no state waits on them.
        if (!m_dataTransferFinished.Set())
        {
          OcfHostInterface.LogInfo("The data transfer finished event could not be signalled");
        }
      }
    }

    private void OnOcaConnectionLost(object sender, Oca.Ocf.ConnectionLostEventArgs e)
    {
      // The ID is compared because every uploader subscribes to the same controller. Resetting the
      // ID here is what WaitingForAllDataSent detects and what lets Reset get past its wait.
      if (m_ocaSessionID == e.SessionID)
      {
        OcfHostInterface.LogInfo(
      "OCA connection lost for {0}:{1} (session = {2})",
      HostOrIpAddress,
      Port,
      m_ocaSessionID);

        Oca.Ocf.OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
        m_ocaSessionID = Oca.Occ.DataTypes.Framework.OcaSessionID.Invalid;
      }
    }

    private void OnOcpConnectionLost(object sender, Ixdalin.CAP.OCP.ConnectionLostEventArgs e)
    {
      // This handler does for OCP what the OCA handler does: only a matching session is
      // disconnected and reset to INVALID.
      if (m_ocpSessionID == e.SessionID)
      {
        OcfHostInterface.LogInfo("OCP connection lost for {0}:{1} (session = {2})", HostOrIpAddress, Port, m_ocpSessionID);

        Ixdalin.CAP.OCP.OcpCommandHandlerController.Instance.Disconnect(m_ocpSessionID);
        m_ocpSessionID = SessionID.INVALID;
      }
    }

    private void OnDeviceDiscovered(object sender, DiscoveredDeviceEventArgs e)
    {
      // Only this uploader's device counts; the manager reports every device it discovers.
      if (!Disposed && (String.Equals(HostOrIpAddress, e.HostName, StringComparison.OrdinalIgnoreCase)
      || String.Equals(HostOrIpAddress, e.HostIpAddress, StringComparison.OrdinalIgnoreCase)))
      {
        // An Added event sets the flag that WaitForResetFinished waits on, and a Removed event
        // clears it again.
        if (e.Added)
        {
          OcfHostInterface.LogInfo("OnDeviceDiscovered Added {0} {1} {2} {3} {4}", e.Name, e.RegistrationType, e.DomainName, e.HostName, e.HostIpAddress);
          m_DeviceDiscovered = true;
        }
        else
        {
          OcfHostInterface.LogInfo("OnDeviceDiscovered Removed {0} {1} {2} {3} {4}", e.Name, e.RegistrationType, e.DomainName, e.HostName, e.HostIpAddress);
          m_DeviceDiscovered = false;
        }
      }

    }

    #endregion Operation

    #region Attributes

    #region Member Variables

    private string m_baseImageFileName;
    private bool m_useIpV6;
    private string m_hostOrIpAddress;
    private int m_port;
    private bool m_secure;

    private Oca.Occ.DataTypes.Framework.OcaSessionID m_ocaSessionID = Oca.Occ.DataTypes.Framework.OcaSessionID.Invalid;
    private Ixdalin.CAP.OCP.Data.SessionID m_ocpSessionID = Ixdalin.CAP.OCP.Data.SessionID.INVALID;
    private IPAddress m_localIPAddress; // PC where the upload is done, has to be set by the class that creates the uploader


    /// <summary>
    /// The image bytes can be set by SetData or directly, since the field is public;
    /// CheckParameters rejects null or empty data.
    /// </summary>
    public byte[] m_data;
    /// <summary>
    /// SetData casts the int, keeping its bit pattern, so -1 is stored as 0xFFFFFFFF.
    /// </summary>
    private uint m_crc;

    /// <summary>
    /// Read and advanced only through ExecuteUploadStep and the step methods it calls.
    /// </summary>
    private UploadState m_uploadState = UploadState.Idle;

    private bool m_bTftpServerInUse = false;
    private string m_imageFileName = null;
    /// <summary>
    /// Signalled by OnSessionFinished when this uploader's file is done, and disposed in Dispose.
    /// </summary>
    private AutoResetEvent m_dataTransferFinished = new AutoResetEvent(false);
    /// <summary>
    /// Stays Failed until OnSessionFinished records the state that the server reports.
    /// </summary>
    private TftpFinishedEventArgs.TftpFinishedState m_dataTransferFinishedState = TftpFinishedEventArgs.TftpFinishedState.Failed;

    private NiosFirmwareManagerProxy m_firmwareManagerProxy = null;
    private FpgaNIOSFirmwareManagerProxy m_ocpFirmwareManagerProxy = null;

    /// <summary>
    /// Set by any failing step; Finish reads it to choose between the Failed and the Finished
    /// status.
    /// </summary>
    private bool m_bFailed = false;

    /// <summary>
    /// Each timer holds DateTime.MinValue until its step first runs, and none is reset afterwards,
    /// so each wait is measured from its first entry for the life of the instance.
    /// </summary>
    private DateTime m_startResetTime = DateTime.MinValue;
    private DateTime m_startOperationalTime = DateTime.MinValue;
    private DateTime m_startEthernetCableRemovetime = DateTime.MinValue;
    private DateTime m_startWaitUpdatingTime = DateTime.MinValue;
    private DateTime m_startTransferTime = DateTime.MinValue;
    /// <summary>
    /// The last progress value sent by WaitforOperational, used to suppress repeated events.
    /// </summary>
    private double m_latestKnownProgressPercentage = 0;

    /// <summary>
    /// Read from the manager in the Idle step and again on every WaitForResetFinished call; it
    /// selects the OCP or OCA branch in each step.
    /// </summary>
    private string m_registrationType;
    private string m_domainName;

    /// <summary>
    /// It must be set through SetFirmwareUploadManager before the Idle step runs, because that step
    /// reads it and subscribes to its discovery events.
    /// </summary>
    private IFirmwareUploadManager m_firmwareUploadManager = null;

    /// <summary>
    /// The TFTP server port; only assigned for ImageNIOS_1 over OCP, zero (any free port) otherwise.
    /// </summary>
    private ushort m_portToUse;
    /// <summary>
    /// Set when this uploader's device is discovered again, cleared when it is removed.
    /// </summary>
    private Boolean m_DeviceDiscovered = false;
    #endregion Member Variables

    #region Events

    /// <summary>
    /// Carries Starting, Failed and Finished, along with the component, host and port.
    /// </summary>
    public event EventHandler<UploadEventArgs> UploadStatus;

    /// <summary>
    /// Carries percentages from the TFTP transfer, from the operational wait, and the final 100.
    /// </summary>
    public event EventHandler<ProgressEventArgs> UploadProgress;

    #endregion Events

    #region Properties

    public abstract OcpComponent ComponentType { get; }
    /// <summary>
    /// Reports a fixed limit of 50.
    /// </summary>
    public int MaximumConcurrentUploads
    {
      get
      {
        if (Disposed)
          throw new ObjectDisposedException(OBJECT_NAME);
        return 50;
      }
    }

    public bool UseIpV6
    {
      get
      {
        if (Disposed)
          throw new ObjectDisposedException(OBJECT_NAME);
        return m_useIpV6;
      }
      set
      {
        if (Disposed)
          throw new ObjectDisposedException(OBJECT_NAME);
        m_useIpV6 = value;
      }
    }

    /// <summary>
    /// WaitForResetFinished may replace this value with the '_' or '-' spelling that reconnected.
    /// </summary>
    public string HostOrIpAddress
    {
      get
      {
        if (Disposed)
          throw new ObjectDisposedException(OBJECT_NAME);
        return m_hostOrIpAddress;
      }
      set
      {
        if (Disposed)
          throw new ObjectDisposedException(OBJECT_NAME);
        m_hostOrIpAddress = value;
      }
    }

    /// <summary>
    /// WaitForResetFinished overwrites this with the port the manager reports for the device.
    /// </summary>
    public int Port
    {
      get
      {
        if (Disposed)
          throw new ObjectDisposedException(OBJECT_NAME);
        return m_port;
      }
      set
      {
        if (Disposed)
          throw new ObjectDisposedException(OBJECT_NAME);
        m_port = value;
      }
    }

    public bool Secure
    {
      get
      {
        if (Disposed)
          throw new ObjectDisposedException(OBJECT_NAME);
        return m_secure;
      }

      set
      {
        if (Disposed)
          throw new ObjectDisposedException(OBJECT_NAME);
        m_secure = value;
      }
    }

    /// <summary>
    /// Passed to TftpServerHelper.StartUsingServer, so it must be set before the SendingData step.
    /// </summary>
    public IPAddress LocalIPAddress
    {
      get
      {
        if (Disposed)
          throw new ObjectDisposedException(OBJECT_NAME);
        return m_localIPAddress;
      }

      set
      {
        if (Disposed)
          throw new ObjectDisposedException(OBJECT_NAME);
        m_localIPAddress = value;
      }
    }

    #endregion Properties

    #region Methods

    public void SetData(byte[] data, int crc)
    {
      if (Disposed)
        throw new ObjectDisposedException(OBJECT_NAME);

      m_data = data;
      m_crc = (uint)crc;
    }

    /// <summary>
    /// Runs one step and returns false only after the Finished step, so the caller keeps calling
    /// until false. A single call can block for up to 10 s inside a step.
    /// </summary>
    public bool ExecuteUploadStep()
    {
      if (Disposed)
        throw new ObjectDisposedException(OBJECT_NAME);

      bool canHaveMoreSteps = true;

      switch (m_uploadState)
      {
        // The Idle step subscribes the handlers each time it runs, so it must run only once per
        // instance; the matching unsubscriptions happen in Finished.
        case UploadState.Idle:
          // Monitoring of connections :
          // OCP connection handler
          Ixdalin.CAP.OCP.OcpCommandHandlerController.Instance.ConnectionLost += OnOcpConnectionLost;
          // OCA connection handler
          Oca.Ocf.OcaCommandHandlerController.Instance.ConnectionLost += OnOcaConnectionLost;

          if (m_firmwareUploadManager != null)
          {
            m_registrationType = m_firmwareUploadManager.GetDeviceRegistrationType(HostOrIpAddress);
            m_domainName = m_firmwareUploadManager.GetDeviceDomainName(HostOrIpAddress);

            m_firmwareUploadManager.DeviceDiscovered += OnDeviceDiscovered;
          }

          m_uploadState = UploadState.CheckParameters;
          break;
        case UploadState.CheckParameters:
          CheckParameters();
          break;
        case UploadState.Connecting:
          Connect();
          break;
        case UploadState.Starting:
          Start();
          break;
        case UploadState.SendingData:
          SendData();
          break;
        case UploadState.WaitingForAllDataSent:
          WaitingForAllDataSent();
          break;
        case UploadState.VerifyingData:
          VerifyData();
          break;
        case UploadState.WaitForStateOperational:
          WaitforOperational();
          break;
        case UploadState.Resetting:
          Reset();
          break;
        case UploadState.WaitingForResetFinished:
          WaitForResetFinished();
          break;
        case UploadState.Finished:

          // The subscriptions made in Idle are removed before Finish disconnects the sessions.
          if (m_firmwareUploadManager != null)
          {
            m_firmwareUploadManager.DeviceDiscovered -= OnDeviceDiscovered;
          }
          Ixdalin.CAP.OCP.OcpCommandHandlerController.Instance.ConnectionLost -= OnOcpConnectionLost;
          Oca.Ocf.OcaCommandHandlerController.Instance.ConnectionLost -= OnOcaConnectionLost;
          Finish();

          canHaveMoreSteps = false;
          break;
      }

      // The 1 ms sleep yields the thread between steps.
      Thread.Sleep(1);

      return canHaveMoreSteps;
    }

    /// <summary>
    /// Store the manager before the first step; Idle and the later steps read it from this field.
    /// </summary>
    public void SetFirmwareUploadManager(IFirmwareUploadManager firmwareUploadManager)
    {
      OcfHostInterface.LogInfo("Setting firmwareupload manager");

      m_firmwareUploadManager = firmwareUploadManager;
    }
    #endregion Methods

    #endregion Attributes
  }
}
