using System;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Example;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload.FpgaNIOS;
using Stubs;
using Xunit;

// One test at a time: TftpServerHelper is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UploaderTests
{
  /// <summary>
  /// The upload jobs as the host runs them, against the device stand-in on a free loopback port,
  /// and the rules and error paths they rest on.
  /// </summary>
  public sealed class UploadTests : IDisposable
  {
    private const string HOST = "127.0.0.1";
    /// <summary>
    /// The file name that the TFTP checks read; the wrong-CRC test expects nothing to be served
    /// under it once the failed upload has ended.
    /// </summary>
    private const string IMAGE_FILE_NAME = "NiosFPGA127_0_0_1.dnt";
    private static readonly TimeSpan UPLOAD_TIME_OUT = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Port 0 binds the device to any free port; tests take the real one from m_device.Port.
    /// </summary>
    private readonly NiosDevice m_device = new NiosDevice(IPAddress.Loopback, 0);
    /// <summary>
    /// Each byte is i * 7 cut to eight bits, so the image has no long runs; for example, i = 37
    /// gives 259, stored as 3.
    /// </summary>
    private readonly byte[] m_image = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();

    public UploadTests()
    {
      m_device.Start();
    }

    public void Dispose()
    {
      m_device.Dispose();
    }

    [Theory]
    [InlineData(typeof(NiosFPGA), FirmwareUploadManagerHelpers.REG_TYPE_OCP)]
    [InlineData(typeof(NiosOSImage), FirmwareUploadManagerHelpers.REG_TYPE_OCA)]
    public void Upload_FinishesWithTheImageOnTheDevice(Type uploaderType, string registrationType)
    {
      IFirmwareImageUploader uploader = (IFirmwareImageUploader)Activator.CreateInstance(uploaderType);
      double progress = 0;
      uploader.UploadProgress += (sender, e) => progress = e.Progress;

      Assert.Equal(FirmwareUploadStatus.Finished, Upload(uploader, registrationType, m_image));
      // Progress must reach exactly 100, not just close to it.
      Assert.Equal(100, progress);
      Assert.Equal(m_image, m_device.Image);
      // AddData returns false while no server runs, as the unbindable-port test also shows.
      Assert.False(TftpServerHelper.AddData("probe", m_image)); // no TFTP server is left running
    }

    [Fact]
    public void UploadWithoutImageOrManager_FailsWithoutConnecting()
    {
      Assert.Equal(FirmwareUploadStatus.Failed, Upload(new NiosFPGA(), FirmwareUploadManagerHelpers.REG_TYPE_OCP, Array.Empty<byte>()));

      // The boot loader gets a valid image but no upload manager, so the missing manager is the
      // only reason to fail; a device connection count of 0 shows that neither case reached the
      // device.
      NiosBootLoader uploader = new NiosBootLoader { HostOrIpAddress = HOST, Port = m_device.Port, LocalIPAddress = IPAddress.Loopback };
      FirmwareUploadStatus status = FirmwareUploadStatus.Starting;
      uploader.UploadStatus += (sender, e) => status = e.Status;
      uploader.SetData(m_image, (int)Crc32.HashToUInt32(m_image));
      StepToTheEnd(uploader);

      Assert.Equal(FirmwareUploadStatus.Failed, status);
      Assert.Equal(0, m_device.Connections);
    }

    [Fact]
    public void UploadToUnknownTypeOrWhereNothingListens_Fails()
    {
      // An unknown registration type fails before any connection is made.
      Assert.Equal(FirmwareUploadStatus.Failed, Upload(new NiosFPGA(), "_unknown._tcp", m_image));
      Assert.Equal(0, m_device.Connections);

      // With the device disposed, nothing listens on its port, so the same upload fails at
      // connecting.
      m_device.Dispose();
      Assert.Equal(FirmwareUploadStatus.Failed, Upload(new NiosFPGA(), FirmwareUploadManagerHelpers.REG_TYPE_OCP, m_image));
    }

    [Fact]
    public void UploadWithWrongCrc_FailsAndTakesTheImageOffTheServer()
    {
      // A user of its own keeps the TFTP server running after the upload.
      Assert.True(TftpServerHelper.StartUsingServer(IPAddress.Loopback, 5, 0));
      try
      {
        NiosFPGA uploader = new NiosFPGA { HostOrIpAddress = HOST, Port = m_device.Port, LocalIPAddress = IPAddress.Loopback };
        FirmwareUploadStatus status = FirmwareUploadStatus.Starting;
        uploader.UploadStatus += (sender, e) => status = e.Status;
        // XOR with 1 flips the lowest bit, so the checksum can never match the image.
        uploader.SetData(m_image, (int)Crc32.HashToUInt32(m_image) ^ 1);
        uploader.SetFirmwareUploadManager(new ExampleUploadManager(FirmwareUploadManagerHelpers.REG_TYPE_OCP, (ushort)m_device.Port));
        StepToTheEnd(uploader);

        Assert.Equal(FirmwareUploadStatus.Failed, status);
        // The device still holds the image, so the failure follows the transfer and comes from the
        // checksum.
        Assert.Equal(m_image, m_device.Image);
        // A file that the server does not hold: ERROR, file not found.
        Assert.Equal(new byte[] { 0, 5, 0, 1 }, TftpRead(TftpServerHelper.ServerEndPoint, IMAGE_FILE_NAME)[..4]);
      }
      finally
      {
        // Releases this test's own use, so the static server does not outlive the test.
        TftpServerHelper.StopUsingServer();
      }
    }

    [Fact]
    public void TftpServerSharedByTwoUsers_ServesUntilTheLastStops()
    {
      Assert.True(TftpServerHelper.StartUsingServer(IPAddress.Loopback, 5, 0));
      IPEndPoint server = TftpServerHelper.ServerEndPoint;
      // A second user reuses the running server, so the endpoint stays the same.
      Assert.True(TftpServerHelper.StartUsingServer(IPAddress.Loopback, 5, 0));
      Assert.Equal(server, TftpServerHelper.ServerEndPoint);
      Assert.True(TftpServerHelper.AddData(IMAGE_FILE_NAME, m_image[..100]));

      // After the first stop, one user remains and the file is still served; 100 bytes is less
      // than one 512-byte TFTP block, so block 1 holds the whole file.
      TftpServerHelper.StopUsingServer();
      // DATA, block 1, the whole file.
      Assert.Equal(new byte[] { 0, 3, 0, 1 }.Concat(m_image[..100]), TftpRead(server, IMAGE_FILE_NAME));

      TftpServerHelper.StopUsingServer();
      // After the last stop, nothing answers within the 2-second receive time, so the read returns
      // null.
      Assert.Null(TftpRead(server, IMAGE_FILE_NAME));
    }

    [Fact]
    public void UploadWhoseDeviceNeverTurnsOperational_FailsWhenTheWaitEnds()
    {
      NiosFPGA uploader = new NiosFPGA();
      FirmwareUploadStatus status = FirmwareUploadStatus.Starting;
      uploader.UploadStatus += (sender, e) => status = e.Status;
      // The device was reconnected but never turned operational, and the 9 minutes are over.
      SetField(uploader, "m_uploadState", "WaitForStateOperational");
      // Ten minutes back is past the wait's limit, so the first step ends the upload.
      SetField(uploader, "m_startOperationalTime", DateTime.Now.AddMinutes(-10));
      StepToTheEnd(uploader);

      Assert.Equal(FirmwareUploadStatus.Failed, status);
    }

    [Fact]
    public void DiscoveryOfAnotherDevice_DoesNotEndTheWaitForTheRestart()
    {
      ExampleUploadManager manager = new ExampleUploadManager(FirmwareUploadManagerHelpers.REG_TYPE_OCP, (ushort)m_device.Port);
      NiosFPGA other = new NiosFPGA { HostOrIpAddress = "other-device" };
      NiosFPGA uploader = new NiosFPGA { HostOrIpAddress = HOST, Port = m_device.Port };
      // Both uploaders share one manager, so each of them hears every discovery.
      foreach (NiosFPGA each in new[] { other, uploader })
      {
        each.SetFirmwareUploadManager(manager);
        each.ExecuteUploadStep(); // Idle: listens to the manager's discoveries
      }
      SetField(uploader, "m_uploadState", "WaitingForResetFinished");

      manager.ReconfirmService("other-device", FirmwareUploadManagerHelpers.REG_TYPE_OCP, "local.");
      // A discovery of another host leaves this uploader waiting: the step still returns true, and
      // no connection is made.
      Assert.True(uploader.ExecuteUploadStep());
      Assert.Equal(0, m_device.Connections);

      manager.ReconfirmService(HOST, FirmwareUploadManagerHelpers.REG_TYPE_OCP, "local.");
      uploader.ExecuteUploadStep();
      // After the discovery of its own host, one step connects and the next returns false, which
      // ends the upload.
      Assert.False(uploader.ExecuteUploadStep());
      Assert.Equal(1, m_device.Connections);
      other.Dispose();
    }

    [Fact]
    public void TftpServerThatCannotBind_IsNotKeptAndTheNextStartBinds()
    {
      using (UdpClient taken = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
      {
        // The port is held by another socket, so the bind fails and the start reports false.
        Assert.False(TftpServerHelper.StartUsingServer(IPAddress.Loopback, 5, ((IPEndPoint)taken.Client.LocalEndPoint).Port));
      }
      // A start that failed is not kept as a running server.
      Assert.False(TftpServerHelper.AddData(IMAGE_FILE_NAME, m_image));

      Assert.True(TftpServerHelper.StartUsingServer(IPAddress.Loopback, 5, 0));
      TftpServerHelper.StopUsingServer();
    }

    private FirmwareUploadStatus Upload(IFirmwareImageUploader uploader, string registrationType, byte[] image)
    {
      // Runs on a worker task so that Wait can put a limit on an upload that hangs.
      Task<FirmwareUploadStatus> upload = Task.Run(
        () => Program.Upload(uploader, HOST, (ushort)m_device.Port, registrationType, image, IPAddress.Loopback));
      Assert.True(upload.Wait(UPLOAD_TIME_OUT), "The upload did not end in time.");
      return upload.Result;
    }

    /// <summary>
    /// Sets a private field of the state machine, to stand it where a device or the clock would.
    /// </summary>
    private static void SetField(NiosUploader uploader, string name, object value)
    {
      FieldInfo field = typeof(NiosUploader).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
      // A string is parsed into the field's enum type, as with "WaitForStateOperational"; any
      // other value is set as given. A wrong name leaves field null, and SetValue then throws.
      field.SetValue(uploader, value is string state ? Enum.Parse(field.FieldType, state) : value);
    }

    private static void StepToTheEnd(IFirmwareImageUploader uploader)
    {
      Assert.True(Task.Run(() => { while (uploader.ExecuteUploadStep()) { } }).Wait(UPLOAD_TIME_OUT), "The upload did not end in time.");
    }

    /// <summary>
    /// Sends a TFTP read request and returns the first packet of the answer (a DATA block is
    /// acknowledged), or null when none comes.
    /// </summary>
    private static byte[] TftpRead(IPEndPoint server, string fileName)
    {
      using (UdpClient client = new UdpClient(0, AddressFamily.InterNetwork))
      {
        // With no answer after 2000 ms, Receive throws a SocketException, which becomes null.
        client.Client.ReceiveTimeout = 2000;
        // The read request: opcode 1, the file name, a zero byte, the mode "octet" and a closing
        // zero byte.
        byte[] request = Encoding.ASCII.GetBytes("\0\u0001" + fileName + "\0octet\0");
        client.Send(request, request.Length, server);
        try
        {
          IPEndPoint sender = null;
          byte[] answer = client.Receive(ref sender);
          // Opcode 3 is DATA; the acknowledgement (opcode 4) repeats the block number and goes to
          // sender, the port the answer came from, which can differ from the request port.
          if (answer[1] == 3)
            client.Send(new byte[] { 0, 4, answer[2], answer[3] }, 4, sender);
          return answer;
        }
        catch (SocketException)
        {
          return null;
        }
      }
    }
  }
}
