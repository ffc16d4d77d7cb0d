namespace Ixdalin.Dalrenex.Events
{
    using OcaLibrary;
    using Oca.Occ.Proxies;
    using Ixdalin.Dalrenex.Firmware;
    using Oca.Occ.Proxies.Managers.Events;

    public partial class NiosFirmwareManagerEventHandler : OcaFirmwareManagerEventHandler
    {
	#region Methods

        /// <summary>
        /// Call Dispose to empty the proxy object of data.
        /// We can use a boolean value since this method is
        /// called from different paths.
        /// </summary>
        /// <param name="bDisposing"></param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool bDisposing)
        {
            // The true path is explicit disposal and runs cleanup at most once through the flag;
            // the false path is finalization, which calls aey directly without checking or setting
            // the flag.
            if (bDisposing)
            {
                try
                {
                    DisposeOnce();
                }
                finally
                {
                    // In the finally block so the base handler is always released even when
                    // cleanup throws.
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    aey();
                }
                finally
                {
                    // Runs even if aey throws, so base finalization cleanup is never skipped.
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// This utility method checks the disposed flag and, if necessary
        /// call the Dispose method and update the flag
        /// </summary>
        private void DisposeOnce()
        {
            if (!m_bDisposed)
            {
                aey();
            }
            // Set after the call, so repeated explicit disposals run aey only once.
            m_bDisposed = true;
	    }
        #endregion
    }
}
