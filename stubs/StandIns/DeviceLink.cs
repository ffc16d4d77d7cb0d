// STAND-IN: not the OCA or OCP library. The transport that the stand-ins of both libraries share
// with the device stand-in (stubs/NiosDevice): plain TCP, a secure session included, one frame a
// command and one frame an answer.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
  /// <summary>
  /// The framing: a big-endian uint body length, then the body. A command body is the handle
  /// (uint, 0 = no answer wanted), the target (uint: an OCP class ID or an OCA object number), the
  /// method (byte) and the parameter bytes; an answer body is the command's handle, the status
  /// (byte) and the result bytes.
  /// </summary>
  public static class Frames
  {
    public static byte[] Command(uint handle, uint target, byte method, byte[] parameters)
    {
      byte[] body = new byte[9 + parameters.Length];
      BinaryPrimitives.WriteUInt32BigEndian(body, handle);
      BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(4), target);
      body[8] = method;
      parameters.CopyTo(body, 9);
      return body;
    }

    public static byte[] Answer(uint handle, byte status, byte[] result)
    {
      byte[] body = new byte[5 + result.Length];
      BinaryPrimitives.WriteUInt32BigEndian(body, handle);
      body[4] = status;
      result.CopyTo(body, 5);
      return body;
    }

    public static void Write(Stream stream, byte[] body)
    {
      byte[] frame = new byte[4 + body.Length];
      BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)body.Length);
      body.CopyTo(frame, 4);
      stream.Write(frame, 0, frame.Length);
    }

    /// <summary>
    /// Reads one frame's body; null when the other side has closed the connection.
    /// </summary>
    public static byte[] Read(Stream stream)
    {
      byte[] length = new byte[4];
      if (!ReadAll(stream, length))
        return null;
      byte[] body = new byte[BinaryPrimitives.ReadUInt32BigEndian(length)];
      return ReadAll(stream, body) ? body : null;
    }

    private static bool ReadAll(Stream stream, byte[] buffer)
    {
      try
      {
        stream.ReadExactly(buffer);
        return true;
      }
      catch (EndOfStreamException)
      {
        return false;
      }
    }
  }

  /// <summary>
  /// One TCP connection to the device, with a reader on a background thread that takes the
  /// answers and reports at once when the device closes the connection.
  /// </summary>
  internal sealed class DeviceLink
  {
    private const int CONNECT_TIME_OUT = 5000;
    private const int ANSWER_TIME_OUT = 30000;

    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly BlockingCollection<byte[]> m_answers = new BlockingCollection<byte[]>();
    private readonly object m_sendLock = new object();
    private uint m_lastHandle;
    private volatile bool m_closed;

    private DeviceLink(TcpClient client)
    {
      m_client = client;
      m_stream = client.GetStream();
    }

    /// <summary>
    /// Connects to host:port; null when nothing answers there.
    /// </summary>
    public static DeviceLink Open(string host, int port)
    {
      TcpClient client = new TcpClient();
      try
      {
        if (client.ConnectAsync(host, port).Wait(CONNECT_TIME_OUT))
          return new DeviceLink(client);
      }
      catch (AggregateException)
      {
      }
      client.Dispose();
      return null;
    }

    /// <summary>
    /// Starts the reader; onLost runs on it when the device closes the connection.
    /// </summary>
    public void Start(Action onLost)
    {
      new Thread(() => ReadAnswers(onLost)) { IsBackground = true, Name = "DeviceLink reader" }.Start();
    }

    /// <summary>
    /// Sends one command and, where an answer is wanted, waits for it; false when the connection
    /// is lost or no answer comes.
    /// </summary>
    public bool Send(uint target, byte method, byte[] parameters, bool answerWanted, out byte status, out byte[] result)
    {
      status = 0;
      result = null;
      lock (m_sendLock)
      {
        uint handle = answerWanted ? ++m_lastHandle : 0;
        try
        {
          Frames.Write(m_stream, Frames.Command(handle, target, method, parameters));
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
          return false;
        }

        byte[] answer;
        while (answerWanted && m_answers.TryTake(out answer, ANSWER_TIME_OUT))
        {
          if (BinaryPrimitives.ReadUInt32BigEndian(answer) == handle)
          {
            status = answer[4];
            result = answer[5..];
            return true;
          }
        }
        return !answerWanted;
      }
    }

    /// <summary>
    /// Closes the connection from this side; no loss is reported for it.
    /// </summary>
    public void Close()
    {
      m_closed = true;
      m_client.Close();
    }

    private void ReadAnswers(Action onLost)
    {
      try
      {
        byte[] body;
        while ((body = Frames.Read(m_stream)) != null)
          m_answers.Add(body);
      }
      catch (Exception e) when (e is IOException || e is ObjectDisposedException)
      {
      }
      m_answers.CompleteAdding();
      if (!m_closed)
        onLost();
    }
  }

  /// <summary>
  /// The sessions of one library's stand-in: a number a connection, 0 for none. A session whose
  /// connection the device closed is no longer valid, and Lost is raised with its number.
  /// </summary>
  public sealed class LinkTable
  {
    private readonly Dictionary<int, DeviceLink> m_links = new Dictionary<int, DeviceLink>();
    private int m_lastID;

    public event Action<int> Lost;

    /// <summary>
    /// Connects to host:port and returns the new session's number, or 0 when nothing answers.
    /// </summary>
    public int Open(string host, int port)
    {
      DeviceLink link = DeviceLink.Open(host, port);
      if (link == null)
        return 0;

      int id;
      lock (m_links)
      {
        id = ++m_lastID;
        m_links.Add(id, link);
      }
      link.Start(() => OnLost(id));
      return id;
    }

    public bool IsOpen(int id)
    {
      lock (m_links)
        return m_links.ContainsKey(id);
    }

    /// <summary>
    /// Closes a session; a closed, lost or unknown one is left as it is.
    /// </summary>
    public void Close(int id)
    {
      Take(id)?.Close();
    }

    /// <summary>
    /// Sends a command on a session; false on an invalid or lost session, without throwing.
    /// </summary>
    public bool Send(int id, uint target, byte method, byte[] parameters, bool answerWanted, out byte status, out byte[] result)
    {
      DeviceLink link;
      lock (m_links)
        m_links.TryGetValue(id, out link);

      status = 0;
      result = null;
      return link != null && link.Send(target, method, parameters, answerWanted, out status, out result);
    }

    private void OnLost(int id)
    {
      DeviceLink link = Take(id);
      if (link != null)
      {
        link.Close();
        Lost?.Invoke(id);
      }
    }

    /// <summary>
    /// Takes a session out of the table; null when it is not there.
    /// </summary>
    private DeviceLink Take(int id)
    {
      DeviceLink link;
      lock (m_links)
        m_links.Remove(id, out link);
      return link;
    }
  }
}
