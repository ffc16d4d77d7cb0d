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
            // The flag is set after the first release, so later Dispose calls skip
            // ReleaseUnmanaged.
            m_bDisposed = true;
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            // A true value comes from an explicit Dispose call and takes the flag-guarded path;
            // false comes from finalization.
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    // The finally block runs base cleanup even if releasing this handler's
                    // resources throws.
                    base.Dispose(disposing);
                }
            }
            else
            {
                try
                {
                    // On the finalizer path only unmanaged resources are released, without the
                    // flag check.
                    ReleaseUnmanaged();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }
    }
}
