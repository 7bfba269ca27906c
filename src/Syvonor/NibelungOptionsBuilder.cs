using System;
using System.Collections.Generic;
using System.Threading;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.L2CAP;

namespace Syvonor
{
    /// <summary>
    /// This class is used to create a new instance of the <see cref="NibelungOptions"/> class.
    /// </summary>
    /// <seealso cref="NibelungOptions"/>
    public class NibelungOptionsBuilder
    {
        /// <summary>
        /// Copied from the source options, so per-command timeouts from those options are carried
        /// into the builder.
        /// </summary>
        private readonly Dictionary<CommandOpcode, TimeSpan> _specificCommandStatusTimeOut;
        private readonly Dictionary<CommandOpcode, TimeSpan> _specificCommandCompletedTimeOut;

        /// <summary> Initialises a new instance of the <see cref="NibelungOptionsBuilder"/> class from default values.</summary>
        public NibelungOptionsBuilder() : this(new NibelungOptions()) { }

        /// <summary> Initialises a new instance of the <see cref="NibelungOptionsBuilder"/> class with the values from the provided options.</summary>
        /// <param name="options">The options from which to copy the initial values.</param>
        public NibelungOptionsBuilder(NibelungOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // Scalar values are copied from the options, and the builder then changes only its own
            // copies.
            this._featureFlags = options.EnabledFeatures;
            this._bypassReboot = options.BypassReboot;
            this._l2CapSignallingMode = options.L2CapSignallingMode;

            this._hciCommandResponseTimeout = options.HciCommandResponseTimeout;
            this._attCommandResponseTimeout = options.AttCommandResponseTimeout;
            this._smpCommandResponseTimeout = options.SmpCommandResponseTimeout;
            this._coCSendTimeout = options.CoCSendTimeout;
            this._coCDisconnectTimeout = options.CoCDisconnectTimeout;

            this._maxNumberOfConnectionDataBuffers = options.MaxNumberOfConnectionDataBuffers;
            this._numberOfHighPriorityBuffers = options.NumberOfHighPriorityBuffers;
            this._numberOfLowPriorityBuffers = options.NumberOfLowPriorityBuffers;

            this._specificCommandStatusTimeOut = new Dictionary<CommandOpcode, TimeSpan>(options._specificCommandStatusTimeOut);
            this._specificCommandCompletedTimeOut = new Dictionary<CommandOpcode, TimeSpan>(options._specificCommandCompletedTimeOut);
        }

        private FeatureFlags _featureFlags;
        private bool _bypassReboot;
        private L2CapSignallingMode _l2CapSignallingMode;

        private TimeSpan _hciCommandResponseTimeout;
        private TimeSpan _attCommandResponseTimeout;
        private TimeSpan _smpCommandResponseTimeout;
        private TimeSpan _coCSendTimeout;
        private TimeSpan _coCDisconnectTimeout;

        private int _maxNumberOfConnectionDataBuffers;
        private int _numberOfHighPriorityBuffers;
        private int _numberOfLowPriorityBuffers;

        /// <summary>Builds a new instance of the <see cref="NibelungOptions"/> class using the provided values or default values for values not provided.</summary>
        public NibelungOptions Build() => new NibelungOptions(this._featureFlags,
                                                              this._bypassReboot,
                                                              this._l2CapSignallingMode,
                                                              this._hciCommandResponseTimeout,
                                                              this._attCommandResponseTimeout,
                                                              this._smpCommandResponseTimeout,
                                                              this._coCSendTimeout,
                                                              this._coCDisconnectTimeout,
                                                              this._maxNumberOfConnectionDataBuffers,
                                                              this._numberOfHighPriorityBuffers,
                                                              this._numberOfLowPriorityBuffers,
                                                              this._specificCommandStatusTimeOut,
                                                              this._specificCommandCompletedTimeOut);

        /// <summary>
        /// Starts from the defaults with L2CAP signalling turned off.
        /// </summary>
        public static NibelungOptionsBuilder MinimumOptions() => new NibelungOptionsBuilder().WithL2CapSignallingMode(L2CapSignallingMode.Off);

        /// <summary>Sets the flags describing the features to use.</summary>
        /// <param name="featureFlags">The flags describing the features to use.</param>
        public NibelungOptionsBuilder WithFeatureFlags(FeatureFlags featureFlags)
        {
            // Replaces the whole feature set, whereas WithFeatures and WithoutFeatures change it
            // one bitwise step at a time.
            this._featureFlags = featureFlags;
            return this;
        }

        /// <summary>Adds the flags describing the features to use to the selected feature set.</summary>
        /// <param name="featureFlags">The flags describing the features to add.</param>
        public NibelungOptionsBuilder WithFeatures(FeatureFlags featureFlags)
        {
            this._featureFlags |= featureFlags;
            return this;
        }

        /// <summary>Removes the flags describing the features from the selected feature set.</summary>
        /// <param name="featureFlags">The flags describing the features to remove.</param>
        public NibelungOptionsBuilder WithoutFeatures(FeatureFlags featureFlags)
        {
            // Clears the given bits and leaves the others unchanged. Removing a flag that is not
            // set has no effect.
            this._featureFlags &= ~featureFlags;
            return this;
        }

        /// <summary>Whether or not verifying the device and rebooting it into management command/data mode is skipped. Reloading the firmware is also skipped.</summary>
        /// <param name="bypassReboot">Whether or not to skip rebooting and firmware reload.</param>
        /// <remarks>
        /// Only use if device does not support these commands on the management command interface.
        /// <para>
        /// If set then the code will still try to open the management command interface but will not check for error responses.
        /// </para>
        /// </remarks>
        public NibelungOptionsBuilder WithBypassReboot(bool bypassReboot)
        {
            this._bypassReboot = bypassReboot;
            return this;
        }

        /// <summary>Specifies the mode for L2CAP signalling.</summary>
        /// <param name="l2CapSignallingMode">The mode for L2CAP signalling indicating whether to create the L2CAP logical channels.</param>
        public NibelungOptionsBuilder WithL2CapSignallingMode(L2CapSignallingMode l2CapSignallingMode)
        {
            this._l2CapSignallingMode = l2CapSignallingMode;
            return this;
        }

        /// <summary>Sets the duration to wait for a response from the device to a hci command.</summary>
        /// <param name="value">The timeout to wait for a response from the device to a HCI command.</param>
        public NibelungOptionsBuilder WithHciCommandResponseTimeout(TimeSpan value)
        {
            // The general timeouts reject Timeout.InfiniteTimeSpan, because it is negative. Only
            // per-command HCI timeouts accept infinite.
            if ((long)value.TotalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Must be positive");
            }

            this._hciCommandResponseTimeout = value;
            return this;
        }

        /// <summary>Sets the duration to wait for a response from the device to an ATT request.</summary>
        /// <param name="value">The timeout to wait for a response from the device to an ATT request.</param>
        public NibelungOptionsBuilder WithAttCommandResponseTimeout(TimeSpan value)
        {
            if ((long)value.TotalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Must be positive");
            }

            this._attCommandResponseTimeout = value;
            return this;
        }

        /// <summary>Sets the duration to wait for a response from the device to a SMP request.</summary>
        /// <param name="value">The timeout to wait for a response from the device to a SMP request.</param>
        public NibelungOptionsBuilder WithSmpCommandResponseTimeout(TimeSpan value)
        {
            if ((long)value.TotalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Must be positive");
            }

            this._smpCommandResponseTimeout = value;
            return this;
        }

        /// <summary>Sets the time to wait when a CoC needed to complete outstanding data.</summary>
        /// <param name="value">The time to wait when a CoC needed to complete outstanding data.</param>
        public NibelungOptionsBuilder WithCoCSendTimeout(TimeSpan value)
        {
            if ((long)value.TotalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Must be positive");
            }

            this._coCSendTimeout = value;
            return this;
        }

        /// <summary>Sets the time to wait for a CoC to disconnect.</summary>
        /// <param name="value">The time to wait for a CoC to disconnect.</param>
        public NibelungOptionsBuilder WithCoCDisconnectTimeout(TimeSpan value)
        {
            if ((long)value.TotalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Must be positive");
            }

            this._coCDisconnectTimeout = value;
            return this;
        }

        /// <summary>Sets the timeout to wait for a response from the device to a submitted HCI command. This is either a Command Complete response or a Command Status event depending on the command.</summary>
        /// <param name="commandStatusTimeout">The timeout to wait for a response from the device to the HCI Command Status response.</param>
        /// <param name="commandCompleteTimeout">The timeout to wait for a response from the device to the HCI Command Complete response.</param>
        /// <param name="commands">The commands to which to apply the timeouts; otherwise the default.</param>
        /// <seealso cref="NibelungOptions.HciCommandResponseTimeout"/>
        public NibelungOptionsBuilder SetHciCommandTimeout(TimeSpan? commandStatusTimeout, TimeSpan? commandCompleteTimeout, params CommandOpcode[] commands)
        {
            // Both timeouts are resolved before the loop, so an invalid value throws before any
            // map is changed.
            commandStatusTimeout = this.ValidateHciTimeout(commandStatusTimeout);
            commandCompleteTimeout = this.ValidateHciTimeout(commandCompleteTimeout);

            // A null or empty command list is accepted and leaves the maps unchanged, so the
            // general default is not touched.
            if (commands == null)
            {
                commands = Array.Empty<CommandOpcode>();
            }

            foreach (CommandOpcode command in commands)
            {
                // A null entry throws partway through, and commands earlier in the array have
                // already been updated.
                if (command == null)
                {
                    throw new ArgumentNullException(nameof(commands), "Command cannot be null");
                }

                // Indexer assignment overwrites any earlier setting, so for a repeated opcode the
                // last value wins.
                this._specificCommandStatusTimeOut[command] = commandStatusTimeout.Value;
                this._specificCommandCompletedTimeOut[command] = commandCompleteTimeout.Value;
            }
            return this;
        }

        /// <summary>Sets the timeout to wait for a response from the device to a submitted HCI command (Command Status Event Only).</summary>
        /// <param name="timeout">The timeout to wait for a response from the device to a HCI command.</param>
        /// <param name="commands">The commands to which to apply the timeouts; otherwise the default.</param>
        /// <seealso cref="NibelungOptions.HciCommandResponseTimeout"/>
        public NibelungOptionsBuilder SetHciCommandStatusTimeout(TimeSpan? timeout, params CommandOpcode[] commands)
        {
            timeout = this.ValidateHciTimeout(timeout);

            if (commands == null)
            {
                commands = Array.Empty<CommandOpcode>();
            }

            foreach (CommandOpcode command in commands)
            {
                if (command == null)
                {
                    throw new ArgumentNullException(nameof(commands), "Command cannot be null");
                }

                this._specificCommandStatusTimeOut[command] = timeout.Value;
            }
            return this;
        }

        /// <summary>Sets the timeout to wait for a response from the device to a submitted HCI command (Command Complete Event Only).</summary>
        /// <param name="timeout">The timeout to wait for a response from the device to a HCI command.</param>
        /// <param name="commands">The commands to which to apply the timeouts; otherwise the default.</param>
        /// <seealso cref="NibelungOptions.HciCommandResponseTimeout"/>
        public NibelungOptionsBuilder SetHciCommandCompleteTimeout(TimeSpan? timeout, params CommandOpcode[] commands)
        {
            timeout = this.ValidateHciTimeout(timeout);

            if (commands == null)
            {
                commands = Array.Empty<CommandOpcode>();
            }

            foreach (CommandOpcode command in commands)
            {
                if (command == null)
                {
                    throw new ArgumentNullException(nameof(commands), "Command cannot be null");
                }

                this._specificCommandCompletedTimeOut[command] = timeout.Value;
            }
            return this;
        }

        private TimeSpan ValidateHciTimeout(TimeSpan? timeout)
        {
            if (!timeout.HasValue)
            {
                // A null timeout takes the builder's current general HCI timeout at call time. A
                // later WithHciCommandResponseTimeout does not update entries already stored.
                timeout = this._hciCommandResponseTimeout;
            }
            else
            {
                // Accepts zero, positive values or exactly Timeout.InfiniteTimeSpan, and rejects
                // any other negative span.
                if ((long)timeout.Value.TotalMilliseconds < 0 && timeout != Timeout.InfiniteTimeSpan)
                {
                    throw new ArgumentOutOfRangeException(nameof(timeout), "Must be positive or infinite");
                }
            }

            return timeout.Value;
        }

        /// <summary>Returns a description for the current builder</summary>
        public override string ToString()
        {
            // Build runs the full validation and allocates a new options object on every call.
            return this.Build().ToString();
        }
    }
}
