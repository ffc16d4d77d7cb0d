using System;
using Oca.Coding;
using Ixdalin.Dalrenex.Events;

namespace Ixdalin.Dalrenex.Events
{
    /// <summary>
    /// Managed layer event receiver for the FPGA firmware manager.
    /// </summary>
    public partial class NiosFirmwareManagerEventHandler : Oca.Occ.Proxies.Managers.Events.OcaFirmwareManagerEventHandler
    {
        // --------------------------------------------------------
        // IDisposable implementation
        // --------------------------------------------------------

        private void DisposeManaged()
        {
            // avoid multi-execution of dispose() on one object
            if (!m_bDisposed)
            {
                ReleaseUnmanaged();
            }
            // The flag is set after the first release, so later calls skip
            // ReleaseUnmanaged.
            m_bDisposed = true;
        }
    }
}
