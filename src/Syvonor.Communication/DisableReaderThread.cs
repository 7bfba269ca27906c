/*
 * Stops an HCI reader thread for as long as an instance lives and restarts it on Dispose, which
 * makes it fit for a using block. The reader is restarted only if this instance was the one that
 * stopped it. If the reader was already stopped, or doDisable is false, Dispose does nothing. The
 * air-link constructor also reinitialises the device and flushes its buffers while the reader is
 * stopped.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.HCI;
using Syvonor.Logging;

namespace Syvonor.Communication
{
    [ExcludeFromCodeCoverage]
    public class DisableReaderThread : IDisposable
    {
        private static ILogger Logger => LogManager.GetLogger<DisableReaderThread>();

        private IHciLayer _hciLayer;

        public DisableReaderThread(IBleHostController controller) : this(controller, true)
        {
        }

        public DisableReaderThread(IBleHostController controller, bool doDisable)
        {
            // All four conditions must hold; otherwise nothing is stopped and _hciLayer stays
            // null.
            if (doDisable && controller != null && controller.AirLink.IsCompatibleAirLink && controller.Hci.IsReaderRunning)
            {
                Logger.Debug("DisableReaderThread(Controller) - disabling");

                //Disable the SPI reading threads
                if (!controller.Hci.StopReader())
                    throw new InvalidOperationException("Failed to shutdown reader thread");

                try
                {
                    controller.AirLink.Device.Initialize();
                    // The reader drops a packet's padding only when it starts the next packet, so
                    // a stopped reader can leave the rest of a transfer buffered.
                    controller.AirLink.Device.ResetReadBuffer();

                    //Clear any Init Commands
                    controller.AirLink.AirLinkReadFlushBuffer();
                }
                catch
                {
                    // No Dispose follows a constructor that throws, so the reader is started again
                    // here.
                    controller.Hci.StartReader();
                    throw;
                }

                // The layer is remembered only after device setup has succeeded, because it is
                // this field that makes Dispose restart the reader.
                _hciLayer = controller.Hci;
            }
            else
            {
                Logger.Debug("DisableReaderThread(Controller) - not disabling");
            }
        }

        public DisableReaderThread(IHciLayer hciLayer) : this(hciLayer, true)
        {
        }

        public DisableReaderThread(IHciLayer hciLayer, bool doDisable)
        {
            if (doDisable && hciLayer != null && hciLayer.IsReaderRunning)
            {
                Logger.Debug("DisableReaderThread(HciLayer) - disabling");

                // A false return from StopReader throws before anything is remembered, so no later
                // Dispose tries to restart the reader.
                if (!hciLayer.StopReader())
                    throw new InvalidOperationException("Failed to shutdown reader thread");

                _hciLayer = hciLayer;
            }
            else
            {
                Logger.Debug("DisableReaderThread(HciLayer) - not disabling");
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_hciLayer != null)
                {
                    _hciLayer.StartReader();
                    // Clearing the field makes a second Dispose call do nothing, so the reader is
                    // not started twice.
                    _hciLayer = null;
                }
            } //END: if (disposing)
        }

        #region Dispose Pattern

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
