using System;

namespace Ixdalin.Dalrenex.Helpers
{
  /// <summary>
  /// Progress estimates for the parts of an upload whose end the uploader cannot see.
  /// </summary>
  public static class ProgressCalculator
  {
    /// <summary>
    /// Progress in percent after the data transport: it starts at the transport's share
    /// (transportPart × 100) and comes ever closer to limit, 63 % of the way there at totalMs.
    /// </summary>
    public static double CalculateAsymptoticProgress(double transportPart, double limit, double elapsedMs, double totalMs)
    {
      double start = transportPart * 100;

      return start + (limit - start) * (1 - Math.Exp(-elapsedMs / totalMs));
    }
  }
}
