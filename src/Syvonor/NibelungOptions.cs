using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.L2CAP;

namespace Syvonor
{
    /// <summary>
    /// This class represents the options used to configure the communication with the device.
    /// </summary>
    /// <seealso cref="NibelungOptionsBuilder"/>
    public class NibelungOptions
    {
        /// <summary>
        /// Format strings for ToString: the first prints seconds and milliseconds only, the second
        /// adds minutes. Neither prints hours or days, so those parts of a longer timeout are
        /// dropped from the text.
        /// </summary>
        private static readonly string TimeFormatString1 = "s's 'fff'ms'";
        private static readonly string TimeFormatString2 = "m'm 's's 'fff'ms'";

        /// <summary> Initialises a new instance of the <see cref="NibelungOptions"/> class.</summary>
        /// <remarks>
        /// This constructor initialises a new instance of the <see cref="NibelungOptions"/> class with default values do not use it
        /// as it might cause problems when the default values are changed in a new version of the library. Use the
        /// <see cref="NibelungOptionsBuilder"/> class to create a new instance of the <see cref="NibelungOptions"/> class.
        /// </remarks>
        public NibelungOptions()
        {
            // Defaults are read from the mutable static fields of NibelungOptionsDefaults at
            // construction time, so changing those fields changes every later default-built
            // instance.
            this.EnabledFeatures = NibelungOptionsDefaults.DefaultFeatureFlags;
            this.BypassReboot = NibelungOptionsDefaults.DefaultBypassReboot;
            this.L2CapSignallingMode = NibelungOptionsDefaults.DefaultL2CapSignallingMode;

            this.HciCommandResponseTimeout = NibelungOptionsDefaults.GetDefaultHciResponseTimeout();
            this.AttCommandResponseTimeout = NibelungOptionsDefaults.GetDefaultAttResponseTimeout();
            this.SmpCommandResponseTimeout = NibelungOptionsDefaults.GetDefaultSmpResponseTimeout();
            this.CoCSendTimeout = NibelungOptionsDefaults.GetCoCSendTimeout();
            this.CoCDisconnectTimeout = NibelungOptionsDefaults.GetCoCDisconnectTimeout();
            
            // Empty per-command maps mean every opcode falls back to HciCommandResponseTimeout.
            this._specificCommandStatusTimeOut = new Dictionary<CommandOpcode, TimeSpan>();
            this._specificCommandCompletedTimeOut = new Dictionary<CommandOpcode, TimeSpan>();

            this.MaxNumberOfConnectionDataBuffers = NibelungOptionsDefaults.DefaultMaxNumberOfConnectionDataBuffers;
            this.NumberOfHighPriorityBuffers = NibelungOptionsDefaults.DefaultNumberOfHighPriorityBuffers;
            this.NumberOfLowPriorityBuffers = NibelungOptionsDefaults.DefaultNumberOfLowPriorityBuffers;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="NibelungOptions"/> class.
        /// </summary>
        /// <param name="featureFlags">The flags describing the features to use.</param>
        /// <param name="bypassReboot">
        /// Whether or not verifying the device and rebooting it into management command/data mode is skipped. Reloading the firmware is also skipped.
        /// </param>
        /// <param name="l2CapSignallingMode">The L2CAP signalling mode that specifies whether to create the L2CAP logical channels.</param>
        /// <param name="hciCommandResponseTimeout">The default duration to wait for a response from the device to a HCI command.</param>
        /// <param name="attCommandResponseTimeout">The duration to wait for a response from the device to a ATT request.</param>
        /// <param name="smpCommandResponseTimeout">The duration to wait for a response from the device to a SMP request.</param>
        /// <param name="coCSendTimeout">The time to wait for a CoC to send all data.</param>
        /// <param name="coCDisconnectTimeout">The time to wait for a CoC to disconnect.</param>
        /// <param name="specificCommandStatusTimeouts">
        /// A dictionary of specific duration to wait for a response used for a specific command with status response. Key is the opcode, value is the timeout.
        /// </param>
        /// <param name="specificCommandCompleteTimeouts">
        /// A dictionary of specific duration to wait for a response used for a specific command with command complete response. Key is the opcode, value is the timeout.
        /// </param>
        /// <param name="maxNumberOfConnectionDataBuffers">The maximum number of buffers that we can have pending for a specific connection.</param>
        /// <param name="numberOfHighPriorityBuffers">The number of buffers we can have outstanding for high priority connections (<see cref="ConnectionType.ConnectableDirected"/>.</param>
        /// <param name="numberOfLowPriorityBuffers">The number of buffers we can have outstanding for low priority connections (anything other than <see cref="ConnectionType.ConnectableDirected"/>.</param>
        public NibelungOptions(FeatureFlags featureFlags,
                               bool bypassReboot,
                               L2CapSignallingMode l2CapSignallingMode,
                               TimeSpan hciCommandResponseTimeout,
                               TimeSpan attCommandResponseTimeout,
                               TimeSpan smpCommandResponseTimeout,
                               TimeSpan coCSendTimeout,
                               TimeSpan coCDisconnectTimeout,
                               int maxNumberOfConnectionDataBuffers,
                               int numberOfHighPriorityBuffers,
                               int numberOfLowPriorityBuffers,
                               IDictionary<CommandOpcode, TimeSpan> specificCommandStatusTimeouts = null,
                               IDictionary<CommandOpcode, TimeSpan> specificCommandCompleteTimeouts = null)
        {
            this.EnabledFeatures = featureFlags;
            this.BypassReboot = bypassReboot;
            this.L2CapSignallingMode = l2CapSignallingMode;

            this.HciCommandResponseTimeout = hciCommandResponseTimeout;
            this.AttCommandResponseTimeout = attCommandResponseTimeout;
            this.SmpCommandResponseTimeout = smpCommandResponseTimeout;
            this.CoCSendTimeout = coCSendTimeout;
            this.CoCDisconnectTimeout = coCDisconnectTimeout;
            this.MaxNumberOfConnectionDataBuffers = maxNumberOfConnectionDataBuffers;
            this.NumberOfHighPriorityBuffers = numberOfHighPriorityBuffers;
            this.NumberOfLowPriorityBuffers = numberOfLowPriorityBuffers;

            // The caller's dictionaries are copied so that later changes to them, for example from
            // a builder that is still in use, cannot alter this instance.
            this._specificCommandStatusTimeOut = specificCommandStatusTimeouts != null ? specificCommandStatusTimeouts.ToDictionary(kv => kv.Key, kv => kv.Value)
                                                                                       : new Dictionary<CommandOpcode, TimeSpan>();
            this._specificCommandCompletedTimeOut = specificCommandCompleteTimeouts != null ? specificCommandCompleteTimeouts.ToDictionary(kv => kv.Key, kv => kv.Value)
                                                                                            : new Dictionary<CommandOpcode, TimeSpan>();

            // Per-command timeouts may be Timeout.InfiniteTimeSpan (minus one millisecond), unlike
            // the general timeouts checked below, which reject it.
            void ValidateHciTimeout(string command, string commandType, TimeSpan value)
                        {
                            // The cast truncates toward zero, so a negative span shorter than one
                            // millisecond, such as -0.5 ms, becomes 0 and passes.
                            if ((long)value.TotalMilliseconds < 0 && value != Timeout.InfiniteTimeSpan)
                            {
                                throw new ArgumentOutOfRangeException($"Command: {command} ({commandType})", "Must be positive");
                            }
                        }

            // Fields are assigned before validation, but a throw here discards the instance, so no
            // partly invalid options escape.
            if ((long)hciCommandResponseTimeout.TotalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(hciCommandResponseTimeout), "Must be positive");
            }
            if ((long)attCommandResponseTimeout.TotalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(attCommandResponseTimeout), "Must be positive");
            }
            if ((long)smpCommandResponseTimeout.TotalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(smpCommandResponseTimeout), "Must be positive");
            }

            if ((long)coCSendTimeout.TotalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(coCSendTimeout), "Must be positive");
            }
            if ((long)coCDisconnectTimeout.TotalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(coCDisconnectTimeout), "Must be positive");
            }

            // Only the copied maps are validated. The exception names the command and which event
            // kind it belongs to, because there is no single parameter name to report.
            foreach (var c in _specificCommandStatusTimeOut)
            {
                ValidateHciTimeout(c.Key.Name, "Command-Status", c.Value);
            }
            foreach (var c in _specificCommandCompletedTimeOut)
            {
                ValidateHciTimeout(c.Key.Name, "Command-Completed", c.Value);
            }
        }

        /// <summary>
        /// Creates a clone of the options.
        /// </summary>
        public NibelungOptions Clone()
        {
            // Passing the private dictionaries is safe because the constructor copies them, so the
            // clone shares no mutable state. The clone is also validated again.
            return new NibelungOptions(this.EnabledFeatures,
                                       this.BypassReboot,
                                       this.L2CapSignallingMode,
                                       this.HciCommandResponseTimeout,
                                       this.AttCommandResponseTimeout,
                                       this.SmpCommandResponseTimeout,
                                       this.CoCSendTimeout,
                                       this.CoCDisconnectTimeout,
                                       this.MaxNumberOfConnectionDataBuffers,
                                       this.NumberOfHighPriorityBuffers,
                                       this.NumberOfLowPriorityBuffers,
                                       this._specificCommandStatusTimeOut,
                                       this._specificCommandCompletedTimeOut);
        }

        /// <summary>Gets the flags describing the features to use.</summary>
        /// <value>The flags describing the features to use.</value>
        public FeatureFlags EnabledFeatures { get; }

        /// <summary>Gets whether or not verifying the device and rebooting it into management command/data mode is skipped. Reloading the firmware is also skipped.</summary>
        /// <value>Whether or not verifying the device and rebooting it into management command/data mode is skipped. Reloading the firmware is also skipped.</value>
        public bool BypassReboot { get; }

        /// <summary>Gets whether or not the L2CAP signalling mode that specifies whether to create the L2CAP logical channels.</summary>
        /// <value>Whether or not the L2CAP signalling mode that specifies whether to create the L2CAP logical channels.</value>
        public L2CapSignallingMode L2CapSignallingMode { get; }

        /// <summary>Gets the default duration to wait for a response from the device to a HCI command.</summary>
        /// <value>The default duration to wait for a response from the device to a HCI command.</value>
        public TimeSpan HciCommandResponseTimeout { get; }
        /// <summary>Gets the duration to wait for a response from the device to a ATT request</summary>
        /// <value>The duration to wait for a response from the device to a ATT request</value>
        public TimeSpan AttCommandResponseTimeout { get; }

        /// <summary>Gets the duration to wait for a response from the device to a SMP request</summary>
        /// <value>The duration to wait for a response from the device to a SMP request</value>
        public TimeSpan SmpCommandResponseTimeout { get; }

        /// <summary>Gets the time a CoC will be allowed to send outstanding data while disconnecting.</summary>
        /// <value>The time a CoC will be allowed to send outstanding data while disconnecting.</value>
        public TimeSpan CoCSendTimeout { get; }

        /// <summary>Gets the time a CoC will be allowed to perform an orderly L2CAP disconnect. Other end might not react in which case we stop when the time elapses.</summary>
        /// <value>The time a CoC will be allowed to perform an orderly L2CAP disconnect.</value>
        public TimeSpan CoCDisconnectTimeout { get; }

        /// <summary>Gets the maximum number of buffers that we can have pending for a specific connection.</summary>
        /// <value>The maximum number of buffers that we can have pending for a specific connection.</value>
        public int MaxNumberOfConnectionDataBuffers { get; }

        /// <summary>Gets the number of buffers we can have outstanding for high priority connections (<see cref="ConnectionType.ConnectableDirected" />.</summary>
        /// <value>The number of buffers we can have outstanding for high priority connections (<see cref="ConnectionType.ConnectableDirected" />.</value>
        public int NumberOfHighPriorityBuffers { get; }

        /// <summary>Gets the number of buffers we can have outstanding for low priority connections (anything other than <see cref="ConnectionType.ConnectableDirected" />.</summary>
        /// <value>The number of buffers we can have outstanding for low priority connections (anything other than <see cref="ConnectionType.ConnectableDirected" />.</value>
        public int NumberOfLowPriorityBuffers { get; }

        /// <summary>
        /// Returns the duration to wait for a response from the device to a specific hci command (HCI Command Status Event).
        /// </summary>
        /// <param name="opcode">The command.</param>
        /// <returns>The duration to wait for a response from the device to a specific hci command.</returns>
        public TimeSpan GetHciCommandStatusTimeout(CommandOpcode opcode)
        {
            // A null key would make Dictionary.TryGetValue throw, so null is rejected here with a
            // clearer parameter name.
            if (opcode == null)
            {
                throw new ArgumentNullException(nameof(opcode));
            }

            // Falls back to the general HCI timeout when no per-command status timeout was set.
            return this._specificCommandStatusTimeOut.TryGetValue(opcode, out TimeSpan timeout) ? timeout
                                                                                                : this.HciCommandResponseTimeout;
        }

        /// <summary>
        /// Returns the duration to wait for a response from the device to a specific hci command (HCI Command Complete Event).
        /// </summary>
        /// <param name="opcode">The command.</param>
        /// <returns>The duration to wait for a response from the device to a specific hci command.</returns>
        public TimeSpan GetHciCommandCompletedTimeout(CommandOpcode opcode)
        {
            if (opcode == null)
            {
                throw new ArgumentNullException(nameof(opcode));
            }

            // Falls back to the general HCI timeout when no per-command completed timeout was set;
            // the status and completed maps are independent.
            return this._specificCommandCompletedTimeOut.TryGetValue(opcode, out TimeSpan timeout) ? timeout
                                                                                                   : this.HciCommandResponseTimeout;
        }
        internal readonly Dictionary<CommandOpcode, TimeSpan> _specificCommandStatusTimeOut;
        internal readonly Dictionary<CommandOpcode, TimeSpan> _specificCommandCompletedTimeOut;

        /// <summary>
        /// Returns whether the selected feature set is supported.
        /// </summary>
        /// <param name="featureFlags">The flags that define the selected set of features.</param>
        /// <returns>True if the given feature set can be enabled using these options; otherwise false.</returns>
        public bool AreFeaturesEnabled(FeatureFlags featureFlags)
        {
            // BypassStandardSetup is read once because it both enables itself and blocks
            // SecurityManager below.
            bool bypassStandardSetup = this.EnabledFeatures.HasFlag(FeatureFlags.BypassStandardSetup);

            // A requested flag is reported as enabled only if it is also set in EnabledFeatures.
            // Flags not tested here are always reported as enabled.
            if (featureFlags.HasFlag(FeatureFlags.BypassStandardSetup) && !bypassStandardSetup)
            {
                return false;
            }
            if (featureFlags.HasFlag(FeatureFlags.MergeScanReports) && !this.EnabledFeatures.HasFlag(FeatureFlags.MergeScanReports))
            {
                return false;
            }
            if (featureFlags.HasFlag(FeatureFlags.NoAclData) && !this.EnabledFeatures.HasFlag(FeatureFlags.NoAclData))
            {
                return false;
            }
            // SecurityManager is refused whenever BypassStandardSetup is on, even if the
            // SecurityManager flag itself is set.
            if (featureFlags.HasFlag(FeatureFlags.SecurityManager) && (bypassStandardSetup || !this.EnabledFeatures.HasFlag(FeatureFlags.SecurityManager)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Caches the ToString text. This is possible because every property is get-only and the
        /// timeout maps are never changed after construction.
        /// </summary>
        private string _toStringValue;
        [ExcludeFromCodeCoverage]
        private void AddSpecificCommandTimeouts(StringBuilder sb, string timeoutFormatString)
        {
            // Tracks opcodes whose completed timeout was already printed next to their status
            // timeout, so the second loop prints each of them only once.
            var completedSeen = new HashSet<CommandOpcode>();

            foreach (var c in this._specificCommandStatusTimeOut)
            {
                // Each opcode with a status timeout is printed with its completed timeout, if any,
                // directly below it.
                sb.AppendFormat("   {0} : Command Status Event Timeout ({1})\r\n", c.Key, c.Value.ToString(timeoutFormatString));
                if (this._specificCommandCompletedTimeOut.TryGetValue(c.Key, out TimeSpan completedTimeout))
                {
                    sb.AppendFormat("   {0} : Completed Event Timeout ({1})\r\n", c.Key, completedTimeout.ToString(timeoutFormatString));
                    completedSeen.Add(c.Key);
                }
            }
            // This prints opcodes that have only a completed timeout.
            foreach (var c in this._specificCommandCompletedTimeOut.Where(kv => !completedSeen.Contains(kv.Key)))
            {
                sb.AppendFormat("   {0} : Completed Event Timeout ({1})\r\n", c.Key, c.Value.ToString(timeoutFormatString));
            }
        }


        [ExcludeFromCodeCoverage]
        private static string GetFormatStringForTimeSpan(TimeSpan ts)
        {
            // Any span of zero or less, which includes Timeout.InfiniteTimeSpan, gets the
            // seconds-only format. Any positive span gets the minutes format, even if it is
            // shorter than a minute. For example, 10 s prints as "0m 10s 000ms".
            return ts.TotalMinutes <= 0 ? TimeFormatString1 : TimeFormatString2;
        }

        /// <summary>Converts to a string</summary>
        /// <returns>A <see cref="T:System.String" /> that represents this instance.</returns>
        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // Built lazily on first call and then reused. A race between threads only builds the
            // same string twice.
            if (this._toStringValue == null)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat(" HciCommandResponseTimeout : ({0})\r\n", this.HciCommandResponseTimeout.ToString(GetFormatStringForTimeSpan(this.HciCommandResponseTimeout)));
                // Per-command timeouts always use the seconds-only format, so minutes in them are
                // not shown.
                this.AddSpecificCommandTimeouts(sb, TimeFormatString1);
                sb.AppendFormat(" AttCommandResponseTimeout : ({0})\r\n", this.AttCommandResponseTimeout.ToString(GetFormatStringForTimeSpan(this.AttCommandResponseTimeout)))
                  .AppendFormat(" SmpCommandResponseTimeout : ({0})\r\n", this.SmpCommandResponseTimeout.ToString(GetFormatStringForTimeSpan(this.SmpCommandResponseTimeout)))
                  .AppendFormat(" CoCSendTimeout            : ({0})\r\n", this.CoCSendTimeout.ToString(GetFormatStringForTimeSpan(this.CoCSendTimeout)))
                  .AppendFormat(" CoCDisconnectTimeout      : ({0})\r\n", this.CoCDisconnectTimeout.ToString(GetFormatStringForTimeSpan(this.CoCDisconnectTimeout)))
                  .AppendFormat(" L2CapSignalling Mode      : ({0})\r\n", this.L2CapSignallingMode)
                  .AppendFormat(" Bypass Reboot             : ({0})\r\n", this.BypassReboot)
                  .AppendFormat(" Feature Flags:\r\n")
                  .AppendFormat("   MergeScanReports        : {0} (actual: {1})\r\n", this.EnabledFeatures.HasFlag(FeatureFlags.MergeScanReports), this.AreFeaturesEnabled(FeatureFlags.MergeScanReports))
                  .AppendFormat("   BypassStandardSetup     : {0} (actual: {1})\r\n", this.EnabledFeatures.HasFlag(FeatureFlags.BypassStandardSetup), this.AreFeaturesEnabled(FeatureFlags.BypassStandardSetup))
                  .AppendFormat("   NoAclData               : {0} (actual: {1})\r\n", this.EnabledFeatures.HasFlag(FeatureFlags.NoAclData), this.AreFeaturesEnabled(FeatureFlags.NoAclData));

                this._toStringValue = sb.ToString();
            }

            return this._toStringValue;
        }
        
    }
}
