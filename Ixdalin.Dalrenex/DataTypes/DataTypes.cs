namespace Ixdalin.Dalrenex.DataTypes
{
  /// <summary>
  /// The CRC-32 of an image, as the device verifies it.
  /// </summary>
  public class DalrenexCrc
  {
    public DalrenexCrc(uint value)
    {
      Value = value;
    }

    public uint Value { get; }

    public override string ToString()
    {
      return Value.ToString("X8");
    }
  }

  /// <summary>
  /// The FPGA/NIOS components, numbered as the uploaders number them.
  /// </summary>
  public enum DalrenexComponent : ushort
  {
    NiosFPGA = 17,
    NiosBootLoader = 18,
    NiosOSImage = 19,
    NiosFileSystemOrApplication = 20,
  }
}
