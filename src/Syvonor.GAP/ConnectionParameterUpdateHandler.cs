/*
 * Answers a peer's request to change a link's connection parameters, sending either an HCI
 * positive reply or an HCI negative reply. The public entry point returns at once and does the
 * work on a background task. That task checks, in order, the always-reject flag, whether the
 * connection is known, and whether the requested values pass validation. It then hands the
 * proposed values to the connection's user handler and replies with whatever object the handler
 * returns. A negative reply is sent on any early exit, except when the connection disappears
 * before the handler runs; then no reply is sent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.HCI;
using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Logging;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core;
using Syvonor.Communication.Base;

namespace Syvonor.GAP
{
    internal class ConnectionParameterUpdateHandler
    {
        private static ILogger Logger => LogManager.GetLogger<ConnectionParameterUpdateHandler>();

        public IHciLayer HciLayer { get; }
        /// <summary>
        /// When true, every request gets a negative reply before the connection is looked up or the
        /// user handler is called.
        /// </summary>
        public bool AlwaysReject { get; }

        public ConnectionParameterUpdateHandler(IHciLayer hciLayer, bool alwaysReject = false)
        {
            HciLayer = hciLayer;
            AlwaysReject = alwaysReject;
        }

        /// <summary>
        /// The returned task is already complete when the method returns, and the real handling
        /// runs on the thread pool. The caller is therefore never held up by the user handler or by
        /// HCI replies, and an exception thrown during handling does not reach the caller through
        /// this task.
        /// </summary>
        public Task ConnectionParameterUpdateAsync(RemoteConnectionParameterRequestEventArgs args, CancellationToken cancellationToken)
        {
            Task.Run(async () => await HandleConnectionParameterUpdateRequestAsync(args, cancellationToken));
            return Task.CompletedTask;
        }

        private async Task SendUpdateRejectAsync(Core.Domain.ConnectionHandle connectionHandle,
            CancellationToken cancellationToken)
        {
            await HciLayer.LeRemoteConnectionParameterRequestNegativeReplyAsync(connectionHandle, cancellationToken);
        }

        /// <summary>
        /// Every value comes from the object returned by the user handler, so any edit the handler
        /// made is what goes back to the controller; the CE lengths in it come from the
        /// connection's current parameters.
        /// </summary>
        private async Task SendUpdateSuccessAsync(OnL2CapSignallingEventArgs newParms,
            Core.Domain.ConnectionHandle connectionHandle, CancellationToken cancellationToken)
        {
            await HciLayer.LeRemoteConnectionParameterRequestReplyAsync(connectionHandle, newParms.ConnIntervalMin,
                newParms.ConnIntervalMax, newParms.ConnLatency, newParms.SupervisionTimeout, newParms.MinCeLength,
                newParms.MaxCeLength, cancellationToken);
        }

        private async Task HandleConnectionParameterUpdateRequestAsync(RemoteConnectionParameterRequestEventArgs args,
            CancellationToken cancellationToken)
        {
            // The check avoids building the log text when API logging is off. The supervision
            // timeout is logged in 10 ms units, so a value of 400 means 4000 ms.
            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
                ApiLoggingHelpers.LogApiEvent(Logger, 2, "Received L2CAP Signalling Update Connection Request:\r\n"
                    // ReSharper disable RedundantStringFormatCall
                    + "\tConnectionHandle   : {0}\r\n"
                    + "\tconIntervalMin     : {1} mu\r\n"
                    + "\tconIntervalMax     : {2} mu\r\n"
                    + "\tconLatency         : {3}\r\n"
                    + "\tsupervisionTimeout : {4} (x10 ms units)",
                    // ReSharper restore RedundantStringFormatCall
                    args.ConnectionHandle,
                    args.IntervalMin, 
                    args.IntervalMax, 
                    args.MaxLatency, 
                    args.SupervisionTimeout);

            if (AlwaysReject)
            {
                Logger.Debug("L2CapSignalling mode set to Always-Reject. Rejecting request!");
                await SendUpdateRejectAsync(args.ConnectionHandle, cancellationToken);
                return;
            }

            // A handle with no known connection cannot be validated against its CE lengths, so the
            // request is refused.
            var connection = HciLayer.TryGetConnection(args.ConnectionHandle);
            if (connection == null)
            {
                Logger.Warn("L2CAP Signalling Update Connection Request for unknown Connection Handle: {0}",
                    args.ConnectionHandle);
                await SendUpdateRejectAsync(args.ConnectionHandle, cancellationToken);
                return;
            }

            var eventArgs = CreateConnectionUpdateEventArgs(args.IntervalMin, args.IntervalMax, args.MaxLatency,
                args.SupervisionTimeout, connection);
            // Null means the requested values failed validation; the reason has already been
            // logged in the helper.
            if (eventArgs == null)
            {
                await SendUpdateRejectAsync(args.ConnectionHandle, cancellationToken);
                return;
            }

            // Null here means the connection was gone by the time the handler would have run, and
            // the method returns without sending any reply.
            var onEventEt = await InvokeUserUpdateConnectionEventAsync(args.ConnectionHandle, eventArgs, cancellationToken);
            if (onEventEt == null)
            {
                Logger.Debug("Connection for Connection Handle {0} disconnected or connection missing. Aborting Connection Update", args.ConnectionHandle);
                return;
            }

            // The comparison only decides whether to log the handler's edits; it does not affect
            // which reply is sent.
            if (!eventArgs.Equals(onEventEt))
                Logger.Debug("User has overwritten L2CAP Signalling requested parameters. Modified values:\r\n\t{0}", onEventEt);

            // Cancel is read from the object that was passed to the handler and from the one it
            // returned. Either one can cancel the update.
            if (eventArgs.Cancel || onEventEt.Cancel)
            {
                Logger.Debug("L2CAP Signalling user handler choose to cancel Update Request. Sending Reject!");
                await SendUpdateRejectAsync(args.ConnectionHandle, cancellationToken);
                return;
            }

            Logger.Debug("Sending Reply");

            // If the positive reply throws, a negative reply is sent for the same handle so that
            // the request still gets an answer.
            try
            {
                await SendUpdateSuccessAsync(onEventEt, args.ConnectionHandle, cancellationToken);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in call to LeRemoteConnectionParameterReply ({0})", ex.Message);
                await SendUpdateRejectAsync(args.ConnectionHandle, cancellationToken);
            }
        }

        /// <summary>
        /// The request's MaxLatency is passed in as the latency, while the CE lengths come from the
        /// connection, not from the request. Any exception from the validator is logged and turned
        /// into a null return, which the caller treats as a reason to reject.
        /// </summary>
        private static OnL2CapSignallingEventArgs CreateConnectionUpdateEventArgs(UInt16 intervalMin,
            UInt16 intervalMax,
            UInt16 latency, UInt16 supervisionTimeout, IConnection connection)
        {
            try
            {
                HciParameterValidator.ValidateExtendedConnectionPhyParameters(intervalMin, intervalMax, latency,
                    supervisionTimeout, connection.Parameters.MinCeLength, connection.Parameters.MaxCeLength);
                
                // Everything is OK so far...
                return new OnL2CapSignallingEventArgs(intervalMin, intervalMax, latency, 
                    supervisionTimeout, connection.Parameters.MinCeLength, connection.Parameters.MaxCeLength);
            }
            catch (Exception ex)
            {
                Logger.Error(ex,"Error in Connection Update parameters : {0}. Update Request will be rejected", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// The connection is looked up again because it may have closed after the first lookup. In
        /// that case the method yields null and does not call the handler.
        /// </summary>
        private async Task<OnL2CapSignallingEventArgs> InvokeUserUpdateConnectionEventAsync(Core.Domain.ConnectionHandle connectionHandle,
            OnL2CapSignallingEventArgs eventArgs, CancellationToken cancellationToken)
        {
            var connection = HciLayer.TryGetConnection(connectionHandle);
            return (connection != null)
                ? await connection.FireOnL2CapSignallingUpdateConnectionAsync(eventArgs, cancellationToken)
                : await Task.FromResult((OnL2CapSignallingEventArgs) null);
        }
    }
}
