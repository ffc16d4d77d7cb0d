using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Ixdalin.Dalrenex.Helpers.Tftp
{
  /// <summary>
  /// Progress of one transfer, in percent.
  /// </summary>
  public class TftpProgressEventArgs : EventArgs
  {
    public TftpProgressEventArgs(string fileName, double progress)
    {
      FileName = fileName;
      Progress = progress;
    }

    public string FileName { get; }

    public double Progress { get; }
  }

  /// <summary>
  /// The end of one transfer.
  /// </summary>
  public class TftpFinishedEventArgs : EventArgs
  {
    public enum TftpFinishedState
    {
      Failed,
      Succeeded,
    }

    public TftpFinishedEventArgs(string fileName, TftpFinishedState state)
    {
      FileName = fileName;
      State = state;
    }

    public string FileName { get; }

    public TftpFinishedState State { get; }
  }

  /// <summary>
  /// A read-only TFTP server (RFC 1350) over UDP for files held in memory: octet mode, 512-byte
  /// blocks, each transfer from a new port of its own, a block sent again when its
  /// acknowledgement does not come in time.
  /// </summary>
  public class TftpServer
  {
    #region Constants

    private const int BLOCK_SIZE = 512;
    private const int ACK_TIME_OUT = 1000; // ms
    private const int RETRANSMISSIONS = 5;

    private const ushort OPCODE_RRQ = 1;
    private const ushort OPCODE_DATA = 3;
    private const ushort OPCODE_ACK = 4;
    private const ushort OPCODE_ERROR = 5;

    private const ushort ERROR_NOT_DEFINED = 0;
    private const ushort ERROR_FILE_NOT_FOUND = 1;
    private const ushort ERROR_ILLEGAL_OPERATION = 4;

    #endregion Constants

    #region Initialization/Destruction

    /// <summary>
    /// The server for address and port; port 0 takes any free port.
    /// </summary>
    public TftpServer(IPAddress address, int port)
    {
      m_address = address;
      m_port = port;
    }

    /// <summary>
    /// Binds the UDP port and starts serving requests; LocalEndPoint stays null when the port
    /// cannot be bound.
    /// </summary>
    public void Initialize(int maxHandlers, byte progressInterval)
    {
      m_maxHandlers = maxHandlers;
      m_progressInterval = progressInterval;

      m_socket = new Socket(m_address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
      try
      {
        m_socket.Bind(new IPEndPoint(m_address, m_port));
      }
      catch (SocketException)
      {
        return;
      }
      LocalEndPoint = (IPEndPoint)m_socket.LocalEndPoint;
      m_running = true;

      new Thread(Listen) { IsBackground = true, Name = "TFTP server" }.Start();
    }

    /// <summary>
    /// Stops serving; running transfers end as failed.
    /// </summary>
    public void Teardown()
    {
      m_running = false;
      m_socket?.Close();
    }

    #endregion Initialization/Destruction

    #region Events

    public event EventHandler<TftpProgressEventArgs> SessionProgress;

    public event EventHandler<TftpFinishedEventArgs> SessionFinished;

    #endregion Events

    #region Properties

    /// <summary>
    /// The bound end point; null before Initialize, or when it could not bind.
    /// </summary>
    public IPEndPoint LocalEndPoint { get; private set; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Serves data under fileName; false when that name is served already.
    /// </summary>
    public bool AddData(string fileName, byte[] data)
    {
      return m_files.TryAdd(fileName, data);
    }

    public void RemoveData(string fileName)
    {
      m_files.TryRemove(fileName, out _);
    }

    private void Listen()
    {
      byte[] buffer = new byte[BLOCK_SIZE + 4];
      EndPoint client = new IPEndPoint(m_address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);

      while (m_running)
      {
        try
        {
          int length = m_socket.ReceiveFrom(buffer, ref client);
          HandleRequest(buffer.AsSpan(0, length), (IPEndPoint)client);
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
        {
          // The socket closed by Teardown, or a client that went away.
        }
      }
    }

    /// <summary>
    /// Starts a transfer for a read request of a file that is held; anything else is answered
    /// with an ERROR packet.
    /// </summary>
    private void HandleRequest(ReadOnlySpan<byte> packet, IPEndPoint client)
    {
      // A read request: the opcode, then the file name and the mode, each ended by a zero byte.
      string[] fields = packet.Length > 2 ? Encoding.ASCII.GetString(packet.Slice(2)).Split('\0') : Array.Empty<string>();
      byte[] data;

      if (packet.Length < 2 || BinaryPrimitives.ReadUInt16BigEndian(packet) != OPCODE_RRQ || fields.Length < 3)
      {
        SendError(m_socket, client, ERROR_ILLEGAL_OPERATION, "Only read requests are served");
      }
      else if (!fields[1].Equals("octet", StringComparison.OrdinalIgnoreCase))
      {
        SendError(m_socket, client, ERROR_NOT_DEFINED, "Only octet mode is served");
      }
      else if (!m_files.TryGetValue(fields[0], out data))
      {
        SendError(m_socket, client, ERROR_FILE_NOT_FOUND, "File not found");
      }
      else if (Interlocked.Increment(ref m_activeHandlers) > m_maxHandlers)
      {
        Interlocked.Decrement(ref m_activeHandlers);
        SendError(m_socket, client, ERROR_NOT_DEFINED, "Too many transfers");
      }
      else
      {
        string fileName = fields[0];
        new Thread(() => Transfer(fileName, data, client)) { IsBackground = true, Name = "TFTP transfer" }.Start();
      }
    }

    /// <summary>
    /// Sends the file block by block from a port of its own; the last block is shorter than 512
    /// bytes, empty where the length is a multiple of 512.
    /// </summary>
    private void Transfer(string fileName, byte[] data, IPEndPoint client)
    {
      int blocks = data.Length / BLOCK_SIZE + 1;
      int block = 1;
      double reportedProgress = 0;

      try
      {
        using (Socket socket = new Socket(m_address.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
        {
          socket.Bind(new IPEndPoint(m_address, 0));
          socket.Connect(client);
          socket.ReceiveTimeout = ACK_TIME_OUT;

          for (; block <= blocks && m_running; block++)
          {
            int offset = (block - 1) * BLOCK_SIZE;
            byte[] packet = new byte[4 + Math.Min(BLOCK_SIZE, data.Length - offset)];
            BinaryPrimitives.WriteUInt16BigEndian(packet, OPCODE_DATA);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)block);
            Array.Copy(data, offset, packet, 4, packet.Length - 4);

            if (!SendBlock(socket, packet))
              break;

            double progress = 100.0 * block / blocks;
            if (progress >= reportedProgress + m_progressInterval)
            {
              reportedProgress = progress;
              SessionProgress?.Invoke(this, new TftpProgressEventArgs(fileName, progress));
            }
          }
        }
      }
      catch (SocketException)
      {
        // The client's port is closed.
      }

      Interlocked.Decrement(ref m_activeHandlers);
      SessionFinished?.Invoke(this, new TftpFinishedEventArgs(fileName,
        block > blocks ? TftpFinishedEventArgs.TftpFinishedState.Succeeded : TftpFinishedEventArgs.TftpFinishedState.Failed));
    }

    /// <summary>
    /// Sends one DATA packet until its ACK comes; false when the client sends an ERROR or no ACK
    /// comes after the retransmissions.
    /// </summary>
    private bool SendBlock(Socket socket, byte[] packet)
    {
      byte[] answer = new byte[BLOCK_SIZE + 4];

      for (int attempt = 0; attempt <= RETRANSMISSIONS && m_running; attempt++)
      {
        socket.Send(packet);
        try
        {
          // A duplicate ACK of an earlier block is passed over, without sending again.
          while (true)
          {
            int length = socket.Receive(answer);
            ushort opcode = length >= 4 ? BinaryPrimitives.ReadUInt16BigEndian(answer) : (ushort)0;

            if (opcode == OPCODE_ERROR)
              return false;
            if (opcode == OPCODE_ACK && answer[2] == packet[2] && answer[3] == packet[3])
              return true;
          }
        }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
        {
        }
      }
      return false;
    }

    private static void SendError(Socket socket, EndPoint client, ushort errorCode, string message)
    {
      byte[] packet = new byte[4 + message.Length + 1];
      BinaryPrimitives.WriteUInt16BigEndian(packet, OPCODE_ERROR);
      BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), errorCode);
      Encoding.ASCII.GetBytes(message, 0, message.Length, packet, 4);
      socket.SendTo(packet, client);
    }

    #endregion Methods

    #region Member Variables

    private readonly IPAddress m_address;
    private readonly int m_port;
    private readonly ConcurrentDictionary<string, byte[]> m_files = new ConcurrentDictionary<string, byte[]>();
    private Socket m_socket;
    private volatile bool m_running;
    private int m_maxHandlers;
    private byte m_progressInterval;
    private int m_activeHandlers;

    #endregion Member Variables
  }
}
