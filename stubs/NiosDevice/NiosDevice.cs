// STAND-IN: not a real device. A console program standing in for an FPGA/NIOS device's firmware
// manager, over OCP and OCA alike, through the stand-ins' transport (stubs/StandIns/DeviceLink.cs).
// It fetches the announced image over TFTP, checks its CRC-32 and restarts.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ixdalin.CAP.OCP.Data;
using Ixdalin.CAP.OCP.Proxies;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.Proxies.Managers;

namespace Stubs
{
  /// <summary>
  /// The device: one state byte (0 operational, 0x10 while it fetches, 0x20 once the whole
  /// announced length has arrived, 0x04 on error) and the image it fetched last.
  /// </summary>
  public sealed class NiosDevice : IDisposable
  {
    private const byte STATE_OPERATIONAL = 0x00;
    private const byte STATE_ERROR = 0x04;
    private const byte STATE_FETCHING = 0x10;
    private const byte STATE_RECEIVED = 0x20;

    private const byte BEGIN_METHODID = 50;
    private const byte ADD_DATA_METHODID = 51;
    private const byte VERIFY_METHODID = 52;
    private const byte END_METHODID = 53;
    private const byte GET_STATE_METHODID = 54;

    private const byte BOOT_MAJOR_VERSION = 5;
    private const int RESTART_TIME = 1000; // ms without a listener
    private const int TFTP_TIME_OUT = 5000; // ms

    private readonly IPAddress m_address;
    private readonly List<TcpClient> m_clients = new List<TcpClient>();
    private TcpListener m_listener;
    private volatile byte m_state = STATE_OPERATIONAL;
    private ulong m_length;
    private int m_connections;
    private volatile bool m_disposed;

    public NiosDevice(IPAddress address, int port)
    {
      m_address = address;
      Port = port;
    }

    /// <summary>
    /// The port listened on; a free one once started with port 0.
    /// </summary>
    public int Port { get; private set; }

    /// <summary>
    /// The bytes that the last TFTP fetch brought.
    /// </summary>
    public byte[] Image { get; private set; }

    /// <summary>
    /// How many connections were accepted.
    /// </summary>
    public int Connections => m_connections;

    public static int Main(string[] args)
    {
      if (args.Length != 2)
      {
        Console.Error.WriteLine("usage: NiosDevice ADDRESS PORT (port 0: any free port)");
        return 2;
      }

      using (NiosDevice device = new NiosDevice(IPAddress.Parse(args[0]), int.Parse(args[1])))
      {
        device.Start();
        Console.WriteLine("NiosDevice listening on {0}:{1}", args[0], device.Port);
        Thread.Sleep(Timeout.Infinite);
      }
      return 0;
    }

    public void Start()
    {
      TcpListener listener = new TcpListener(m_address, Port);
      listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
      listener.Start();
      Port = ((IPEndPoint)listener.LocalEndpoint).Port;
      m_listener = listener;
      new Thread(() => Accept(listener)) { IsBackground = true, Name = "NiosDevice" }.Start();
    }

    public void Dispose()
    {
      m_disposed = true;
      CloseAll();
    }

    private void Accept(TcpListener listener)
    {
      try
      {
        while (true)
        {
          TcpClient client = listener.AcceptTcpClient();
          Interlocked.Increment(ref m_connections);
          lock (m_clients)
            m_clients.Add(client);
          new Thread(() => Serve(client)) { IsBackground = true, Name = "NiosDevice connection" }.Start();
        }
      }
      catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
      {
        // The listener closed by a restart or Dispose.
      }
    }

    /// <summary>
    /// Answers the commands of one connection, each in a frame of its own.
    /// </summary>
    private void Serve(TcpClient client)
    {
      try
      {
        NetworkStream stream = client.GetStream();
        byte[] body;
        while ((body = Frames.Read(stream)) != null)
        {
          uint handle = (uint)Read(body, 0, 4);
          uint target = (uint)Read(body, 4, 4);
          bool oca = target == OcaFirmwareManagerProxy.ObjectNumber;
          byte[] result = Array.Empty<byte>();
          Action afterAnswer = null;
          bool success = (oca || target == OcpFirmwareManagerProxy.ClassID.Value)
            && Execute(oca, body[8], body[9..], ref result, ref afterAnswer);

          if (handle != 0)
          {
            byte status = success
              ? (oca ? (byte)OcaStatus.OK : (byte)OcpStatus.Success)
              : (oca ? (byte)OcaStatus.ProcessingFailed : (byte)OcpStatus.Failed);
            Frames.Write(stream, Frames.Answer(handle, status, result));
          }
          afterAnswer?.Invoke();
        }
      }
      catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
      {
        // The connection closed by the host or by a restart.
      }
      lock (m_clients)
        m_clients.Remove(client);
      client.Close();
    }

    /// <summary>
    /// One firmware manager method, with the parameters as FpgaNIOSFirmwareManagerProxy and
    /// NiosFirmwareManagerProxy write them (after the type code); false answers an error status.
    /// </summary>
    private bool Execute(bool oca, byte method, byte[] parameters, ref byte[] result, ref Action afterAnswer)
    {
      switch (method)
      {
        case OcpFirmwareManagerProxy.BOOT_VERSION_METHODID when !oca:
          result = new byte[] { BOOT_MAJOR_VERSION };
          return true;

        case BEGIN_METHODID:
          ushort component = (ushort)Read(parameters, 1, 2);
          m_length = Read(parameters, 3, oca ? 4 : 8);
          m_state = STATE_FETCHING;
          Console.WriteLine("NiosDevice: begin image update, component {0}, length {1}", component, m_length);
          return true;

        case ADD_DATA_METHODID:
          int addressLength = parameters[1];
          IPAddress server = new IPAddress(parameters[2..(2 + addressLength)]);
          int serverPort = (int)Read(parameters, 2 + addressLength, 2);
          int nameLength = (int)Read(parameters, 4 + addressLength, 2);
          string fileName = Encoding.Latin1.GetString(parameters, 6 + addressLength, nameLength);
          afterAnswer = () => new Thread(() => Fetch(server, serverPort, fileName)) { IsBackground = true }.Start();
          return true;

        case VERIFY_METHODID:
          uint crc = (uint)Read(parameters, 1, 4);
          bool match = Image != null && Crc32.HashToUInt32(Image) == crc;
          Console.WriteLine("NiosDevice: CRC {0:X8} {1}", crc, match ? "matches" : "does not match");
          if (!match)
          {
            m_state = STATE_ERROR;
            return false;
          }
          afterAnswer = Restart;
          return true;

        case END_METHODID:
          Console.WriteLine("NiosDevice: end of image update");
          return true;

        case GET_STATE_METHODID:
          result = new byte[] { 0x00, m_state };
          return true;
      }
      return false;
    }

    /// <summary>
    /// Reads fileName over TFTP (RFC 1350, octet mode) from server:serverPort.
    /// </summary>
    private void Fetch(IPAddress server, int serverPort, string fileName)
    {
      MemoryStream image = new MemoryStream();
      bool complete = false;
      try
      {
        using (UdpClient udp = new UdpClient(0, server.AddressFamily))
        {
          udp.Client.ReceiveTimeout = TFTP_TIME_OUT;
          byte[] request = Encoding.Latin1.GetBytes("\0\u0001" + fileName + "\0octet\0");
          udp.Send(request, request.Length, new IPEndPoint(server, serverPort));

          ushort expected = 1;
          while (!complete)
          {
            IPEndPoint sender = null;
            byte[] packet = udp.Receive(ref sender);
            if (packet.Length < 4 || packet[1] != 3) // not DATA: an ERROR ends the fetch
              break;
            if (Read(packet, 2, 2) == expected)
            {
              image.Write(packet, 4, packet.Length - 4);
              expected++;
              complete = packet.Length < 4 + 512;
            }
            udp.Send(new byte[] { 0, 4, packet[2], packet[3] }, 4, sender);
          }
        }
      }
      catch (SocketException)
      {
        // No answer in time.
      }

      Image = image.ToArray();
      m_state = complete && (ulong)Image.Length == m_length ? STATE_RECEIVED : STATE_ERROR;
      Console.WriteLine("NiosDevice: fetched {0}, {1} bytes{2}", fileName, Image.Length, complete ? "" : ", incomplete");
    }

    /// <summary>
    /// Closes every connection, accepts none for about a second, then listens again on the same
    /// port in the operational state.
    /// </summary>
    private void Restart()
    {
      Console.WriteLine("NiosDevice: restarting");
      CloseAll();
      m_state = STATE_OPERATIONAL;
      Thread.Sleep(RESTART_TIME);
      if (!m_disposed)
      {
        Start();
        Console.WriteLine("NiosDevice: operational again on port {0}", Port);
      }
    }

    private void CloseAll()
    {
      m_listener?.Stop();
      lock (m_clients)
      {
        foreach (TcpClient client in m_clients)
          client.Close();
        m_clients.Clear();
      }
    }

    /// <summary>
    /// A big-endian number of size bytes at offset.
    /// </summary>
    private static ulong Read(byte[] data, int offset, int size)
    {
      ulong value = 0;
      for (int i = 0; i < size; i++)
        value = (value << 8) | data[offset + i];
      return value;
    }
  }
}
