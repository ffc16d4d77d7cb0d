using System;
using System.Buffers.Binary;

namespace Ixdalin.Dalrenex.Helpers
{
  /// <summary>
  /// Writes values in network byte order (big-endian) into a fixed buffer, one after the other;
  /// a value that does not fit throws ArgumentException.
  /// </summary>
  public class NetworkBinaryWriter
  {
    #region Initialization/Destruction

    public NetworkBinaryWriter(byte[] buffer)
    {
      m_buffer = buffer;
    }

    #endregion Initialization/Destruction

    #region Methods

    public void Write(byte value)
    {
      Free(1)[0] = value;
    }

    public void Write(ushort value)
    {
      BinaryPrimitives.WriteUInt16BigEndian(Free(2), value);
    }

    public void Write(uint value)
    {
      BinaryPrimitives.WriteUInt32BigEndian(Free(4), value);
    }

    public void Write(ulong value)
    {
      BinaryPrimitives.WriteUInt64BigEndian(Free(8), value);
    }

    public void Write(byte[] buffer, int index, int count)
    {
      buffer.AsSpan(index, count).CopyTo(Free(count));
    }

    /// <summary>
    /// The length as a ushort, then one byte a character.
    /// </summary>
    public void Write(string value)
    {
      Write((ushort)value.Length);
      Span<byte> characters = Free(value.Length);
      for (int i = 0; i < value.Length; i++)
      {
        characters[i] = (byte)value[i];
      }
    }

    /// <summary>
    /// The next count bytes of the buffer, taken as written.
    /// </summary>
    private Span<byte> Free(int count)
    {
      if (m_position + count > m_buffer.Length)
        throw new ArgumentException("The value does not fit into the buffer.");

      Span<byte> free = m_buffer.AsSpan(m_position, count);
      m_position += count;
      return free;
    }

    #endregion Methods

    #region Member Variables

    private readonly byte[] m_buffer;
    private int m_position;

    #endregion Member Variables
  }
}
