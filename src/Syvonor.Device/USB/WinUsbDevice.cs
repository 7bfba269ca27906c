#pragma warning disable S1450 // Private fields only used as local variables in methods should become local variables

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Syvonor.Core;
using Syvonor.Core.Device;
using Syvonor.Logging;

namespace Syvonor.Device.USB
{
   /// <summary>
   /// Implements a low level USB device using WinUsb
   /// </summary>
   [ExcludeFromCodeCoverage]
    public sealed class WinUsbDevice : BaseDevice
   {
       private const int PipeTransferTimeoutPolicy = 3;
       private const int IgnoreShortPacketsPolicy = 4;
       private const int AllowPartialReadsPolicy = 5;
       private const int RawIoPolicy = 7;
       private const int PipeDirectionInMask = 0x80;
       private const FileAttributes FileFlagOverlapped = (FileAttributes)0x40000000;

       /// <summary>
       /// A shared zero-length array returned for timeouts and aborts; it is empty, so sharing it
       /// across calls is harmless.
       /// </summary>
       private static readonly byte[] EmptyBuffer = new byte[0];
       private readonly string _devicePathName;
       private CancellationTokenSource _cancellationTokenSource;

       private TimeSpan _readPipeTimeout;
       private TimeSpan _writePipeTimeout;
       private bool _disposed;
       private readonly long _objectId;
       private TaskCompletionSource<AsyncReadResult> _currentReadTcs;
       private SafeFileHandle _deviceHandle;
       private SafeWinUsbHandle _winUsbHandle;
       private HashSet<byte> _inPipesList;
       private HashSet<byte> _outPipesList;

       private byte _defaultInPipe;
       private byte _defaultOutPipe;

       private static ILogger Logger => LogManager.GetLogger<WinUsbDevice>();

      /// <summary>
      /// Gets the device path assigned to the device.
      /// </summary>
      public override string DevicePath => _devicePathName;

      /// <summary>
      /// Gets or sets the bulk IN (0x81 or 0x82 or 0x83 are typical).
      /// </summary>
      public byte InPipeToUse
      {
         get
         {
            MustBeInitialized();
            return _defaultInPipe;
         }

         set
         {
            MustBeInitialized();
            ValidateInPipe(value);
            _defaultInPipe = value;
         }
      }

      /// <summary>
      /// Gets or sets the bulk OUT (0x01 or 0x02 or 0x03 are typical).
      /// </summary>
      public byte OutPipeToUse
      {
         get
         {
            MustBeInitialized();
            return _defaultOutPipe;
         }

         set
         {
            MustBeInitialized();
            ValidateOutPipe(value);
            _defaultOutPipe = value;
         }
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="WinUsbDevice"/> class.
      /// </summary>
      /// <param name="devicePathName">Name of the (DevicePath) device to use</param>
      /// <param name="readPipeTimeout">Timeout from read calls</param>
      /// <param name="writePipeTimeout">Timeout for write calls</param>
      public WinUsbDevice(string devicePathName, TimeSpan readPipeTimeout, TimeSpan writePipeTimeout)
      {
         if (devicePathName == null)
         {
            throw new ArgumentNullException(nameof(devicePathName));
         }

         if (readPipeTimeout.TotalMilliseconds < 0)
         {
            throw new ArgumentOutOfRangeException(nameof(readPipeTimeout));
         }

         if (writePipeTimeout.TotalMilliseconds < 0)
         {
            throw new ArgumentOutOfRangeException(nameof(writePipeTimeout));
         }

         _objectId = GlobalObjectId.GetObjectId(this);
         ApiLoggingHelpers.LogLifetimeApiCall(Logger, "WinUsbDevice() : 0x{0:X4}", _objectId);

         NibelungGlobalCounters.LowLevelDevice.Create++;

         _readPipeTimeout = readPipeTimeout;
         _writePipeTimeout = writePipeTimeout;

         _devicePathName = devicePathName;
         _inPipesList = new HashSet<byte>();
         _outPipesList = new HashSet<byte>();

         var sb = new StringBuilder()
            .AppendFormat(" devicePathName   : {0}\r\n", devicePathName)
            .AppendFormat(" readPipeTimeout  : ({0:h'h 'm'm 's's 'fff'ms'})\r\n", readPipeTimeout)
            .AppendFormat(" writePipeTimeout : ({0:h'h 'm'm 's's 'fff'ms'})\r\n", writePipeTimeout);
         Logger.Debug("{0} Instantiated:\r\n{1}", GetType().Name, sb);
      }

      /// <summary>
      /// Get the device descriptor for the USB device.
      /// </summary>
      /// <param name="descriptor">The standard USB device descriptor.</param>
      /// <returns>True if the information can be retrieved. False otherwise</returns>
      public bool GetUsbDeviceDescriptor(out NativeMethods.USB_DEVICE_DESCRIPTOR descriptor)
      {
         // 18 bytes is the fixed size of the standard USB device descriptor.
         IntPtr descriptionPointer = Marshal.AllocHGlobal(18);
         bool success;

         try
         {
            success = NativeMethods.WinUsb_GetDescriptor(
               _winUsbHandle,
               (byte)NativeMethods.USB_DESCRIPTOR_TYPE.USB_DEVICE_DESCRIPTOR_TYPE,
               0,
               0,
               descriptionPointer,
               18,
               out _);

            // The structure is marshalled even when the call fails, so the caller has to check the
            // return value before using descriptor.
            descriptor = Marshal.PtrToStructure<NativeMethods.USB_DEVICE_DESCRIPTOR>(descriptionPointer);
         }
         finally
         {
            Marshal.FreeHGlobal(descriptionPointer);
         }

         return success;
      }

      /// <summary>
      /// Reads a USB string description.
      /// </summary>
      /// <param name="id">The identifier.</param>
      /// <returns>The string, or null if not able to read</returns>
      public string GetUsbStringDescriptor(byte id)
      {
         const int godLyBufferSize = 256;

         IntPtr buffer = Marshal.AllocHGlobal(godLyBufferSize);
         string result = null;

         try
         {
            bool success = NativeMethods.WinUsb_GetDescriptor(
               _winUsbHandle,
               (byte)NativeMethods.USB_DESCRIPTOR_TYPE.USB_STRING_DESCRIPTOR_TYPE,
               id,
               1033, // English (United States)
               buffer,
               godLyBufferSize,
               out var bytesWritten);

            if (success)
            {
               // The first byte of a string descriptor is bLength, its total size, which includes
               // its 2-byte header; it is clamped to the bytes actually written so a bad length
               // can't read past the data returned.
               bytesWritten = (ulong)Math.Min(Marshal.ReadByte(buffer), (long)bytesWritten);
               // The text after the header is UTF-16. For example, bLength 10 gives (10 - 2) / 2 =
               // 4 characters; a length below 2 would underflow this unsigned value.
               var usbStringLength = (bytesWritten - 2) / 2;

               result = Marshal.PtrToStringUni(buffer + 2, (int)usbStringLength);
            }
         }
         finally
         {
            Marshal.FreeHGlobal(buffer);
         }

         return result;
      }

      #region Implementation of IDevice

      /// <summary>
      /// Initializes the WinUsb device object.
      /// </summary>
      /// <returns>An initialized instance of <see cref="WinUsbDevice"/>.</returns>
      public override Syvonor.Core.Device.IDevice Initialize()
      {
         ApiLoggingHelpers.LogLifetimeApiCall(Logger, "WinUsbDevice Initialize() : 0x{0:X4}", _objectId);

         if (_disposed)
         {
            Logger.Error("Initialize: Device has already been disposed");
            throw new ObjectDisposedException("Device has already been disposed");
         }

         if (IsInitialized)
         {
            Logger.Debug("Initialize: WinUsbDevice has already been initialized. Returning same instance");
            return this;
         }

         NibelungGlobalCounters.DeviceInitialize++;

         _cancellationTokenSource = new CancellationTokenSource();

         // The device handle has to be open before WinUsb_Initialize can wrap it; IsInitialized is
         // set before InitializeWinUsb because SetPipePolicy, used there through GenericSetTimeout
         // paths, calls MustBeInitialized.
         InitializeDevice();
         IsInitialized = true;
         // If this throws, IsInitialized stays true with the device handle open; a later Close or
         // Dispose runs CloseDown to release it.
         InitializeWinUsb();

         if (Logger.IsDebugEnabled)
         {
            Logger.Debug(
               "{0} initialized and ready (in-pipes: [0x{1}] - default: 0x{2:X}, out-pipes: [0x{3}] - default: 0x{4:X})",
               GetType().Name,
               string.Join(", 0x", _inPipesList.Select(i => i.ToString("X"))),
               _defaultInPipe,
               string.Join(", 0x", _outPipesList.Select(i => i.ToString("X"))),
               _defaultOutPipe
            );
         }

         return this;
      }

      /// <summary>
      /// Closes down the <see cref="WinUsbDevice"/> object.
      /// </summary>
      public override void Close()
      {
         ApiLoggingHelpers.LogLifetimeApiCall(Logger, "WinUsbDevice.Close() : 0x{0:X4}", _objectId);

         if (!_disposed)
         {
            CloseDown(false);
         }
         else
         {
            Logger.Debug("Close: Already disposed");
         }
      }

      /// <summary>
      /// Flushes the default ingoing pipe().
      /// </summary>
      public override void FlushIncoming()
      {
         // Flush the default pipe, with can't be other than ingoing
         bool success = NativeMethods.WinUsb_FlushPipe(_winUsbHandle, _defaultInPipe);

         if (!success)
         {
            throw new WinUsbException("WinUsb_FlushPipe, pipe {0} failed: {1}", _defaultInPipe, Win32Helpers.GetLastWin32ErrorMessage());
         }
      }

      /// <summary>
      /// Reads the specified number of bytes from the ingoing pipe.
      /// </summary>
      /// <param name="bytesToRead">Number of bytes to read</param>
      /// <returns>An array containing the read bytes</returns>
      /// <exception cref="ArgumentOutOfRangeException">bytesToRead must be bigger than 0</exception>
      public override byte[] Read(int bytesToRead)
      {
         // Zero is allowed and gives an empty array from the native read; only negative counts are
         // rejected.
         if (bytesToRead < 0)
         {
            throw new ArgumentOutOfRangeException(nameof(bytesToRead));
         }

         MustBeInitialized();

         return ReadPipeInternal(_defaultInPipe, bytesToRead);
      }

      /// <summary>
      /// Starts an asynchronous read from the device.
      /// </summary>
      /// <exception cref="WinUsbException">General USB device exception</exception>
      /// <param name="bytesToRead">The number of bytes to read</param>
      /// <returns>
      /// The data read (including length read in case of a timeout)
      /// </returns>
      /// <exception cref="InvalidOperationException">An read is already in process. Call CancelPendingOperations() to cancel it.</exception>
      /// <exception cref="ObjectDisposedException">Device has been disposed</exception>
      public override async Task<AsyncReadResult> ReadAsync(int bytesToRead)
      {
         MustBeInitialized();

         // Only one asynchronous read may be outstanding, because the completion callback and the
         // handlers all share the single _currentReadTcs field.
         if (_currentReadTcs != null)
         {
            throw new InvalidOperationException("Async read operation already in process");
         }

         return await ReadPipeAsyncWorker(_defaultInPipe, bytesToRead)
            .ContinueWith(task =>
            {
               // Clearing the field in a continuation, whatever the outcome, lets the next
               // ReadAsync call start even after a fault or a cancel.
               _currentReadTcs = null;
               return task;
            })
            .Unwrap()
            .ConfigureAwait(false);
      }

      /// <summary>
      /// Resets/flushes the read buffer.
      /// </summary>
      public override void ResetReadBuffer()
      {
         // Only checks state; no data is dropped, so use FlushIncoming to discard pending input.
         MustBeInitialized();
      }

      /// <summary>
      /// Writes data to the device using the default out pipe.
      /// </summary>
      /// <param name="data">Data to send to the device</param>
      public override void Write(params byte[] data)
      {
         if (data == null)
         {
            throw new ArgumentNullException(nameof(data));
         }

         MustBeInitialized();

         WritePipeInternal(_defaultOutPipe, data, data.Length);
      }

      /// <summary>
      /// Writes the data (async).
      /// </summary>
      /// <param name="cancellationToken">The cancellation token.</param>
      /// <param name="data">The data to write to device</param>
      /// <returns>A task that can be awaited</returns>
      public override async Task WriteAsync(CancellationToken cancellationToken, params byte[] data)
      {
         if (data == null)
         {
            throw new ArgumentNullException(nameof(data));
         }

         MustBeInitialized();

         // The cancellation token parameter is not used; only the device's own token, which is
         // cancelled on close, can stop the queued write.
         await Task.Run(() =>
         {
            WritePipeInternal(_defaultOutPipe, data, data.Length);
         }, _cancellationTokenSource.Token).ConfigureAwait(false);
      }

      #endregion

      /// <summary>
      /// Sets the pipe policy.
      /// </summary>
      /// <param name="pipeId">The pipe identifier.</param>
      /// <param name="policyType">Type of the policy.</param>
      /// <param name="value">The value.</param>
      public void SetPipePolicy(byte pipeId, int policyType, byte value)
      {
         MustBeInitialized();
         ValidatePipe(pipeId);

         SetPipePolicyInternal(pipeId, policyType, value);
      }

      /// <summary>
      /// Sets the pipe policy.
      /// </summary>
      /// <param name="pipeId">The pipe identifier.</param>
      /// <param name="policyType">Type of the policy.</param>
      /// <param name="value">The value.</param>
      public void SetPipePolicy(byte pipeId, int policyType, int value)
      {
         MustBeInitialized();
         ValidatePipe(pipeId);

         SetPipePolicyInternal(pipeId, policyType, value);
      }

      /// <summary>
      /// Writes the pipe data synchronously.
      /// </summary>
      /// <param name="pipeId">The pipe identifier.</param>
      /// <param name="buffer">The buffer to get data from.</param>
      /// <param name="length">The number of bytes to write.</param>
      /// <exception cref="ArgumentNullException">buffer</exception>
      /// <exception cref="ArgumentException">length; value to high</exception>
      public void WritePipe(byte pipeId, byte[] buffer, int length)
      {
         if (buffer == null)
         {
            throw new ArgumentNullException(nameof(buffer));
         }

         // Only the upper bound is checked here; a negative length is passed on to
         // WinUsb_WritePipe unchanged.
         if (length > buffer.Length)
         {
            throw new ArgumentOutOfRangeException(nameof(length));
         }

         MustBeInitialized();
         ValidateOutPipe(pipeId);

         WritePipeInternal(pipeId, buffer, length);
      }

      /// <summary>
      /// Reads from a specific pipe.
      /// </summary>
      /// <param name="pipeId">The pipe identifier.</param>
      /// <param name="bytesToRead">The number of bytes to read.</param>
      /// <returns>
      /// A buffer containing the read data
      /// </returns>
      /// <exception cref="ArgumentOutOfRangeException">bytesToRead</exception>
      public byte[] ReadPipe(byte pipeId, int bytesToRead)
      {
         if (bytesToRead < 0)
         {
            throw new ArgumentOutOfRangeException(nameof(bytesToRead));
         }

         MustBeInitialized();
         ValidateInPipe(pipeId);

         return ReadPipeInternal(pipeId, bytesToRead);
      }

      /// <summary>
      /// Sets the timeout of the write timeout. Timeout described as elapsed span of time
      /// without any write activity (and thus not the absolute time since the write call
      /// was issued).
      /// </summary>
      /// <param name="timeout">Timeout described as elapsed span of time</param>
      /// <returns>The current timeout setting</returns>
      public override TimeSpan SetWriteTimeout(TimeSpan timeout)
      {
         // The previous value is returned, so callers can restore it afterwards.
         TimeSpan oldWriteTimeout = _writePipeTimeout;

         _writePipeTimeout = GenericSetTimeout(timeout, _writePipeTimeout, nameof(SetWriteTimeout), _defaultOutPipe);

         return oldWriteTimeout;
      }

      /// <summary>
      /// Sets the timeout of the read timeout. Timeout described as elapsed span of time
      /// without any read activity (and thus not the absolute time since the read call
      /// was issued).
      /// </summary>
      /// <param name="timeout">Timeout described as elapsed span of time</param>
      /// <returns>The current timeout setting</returns>
      public override TimeSpan SetReadTimeout(TimeSpan timeout)
      {
         TimeSpan oldReadTimeout = _readPipeTimeout;

         _readPipeTimeout = GenericSetTimeout(timeout, _readPipeTimeout, nameof(SetReadTimeout), _defaultInPipe);

         return oldReadTimeout;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private void WritePipeInternal(byte pipeId, byte[] buffer, int length)
      {
         SafeWinUsbHandle winUsbHandle = _winUsbHandle;
         int bytesToWrite = length;
         int bytesWritten = 0;

         if (!NativeMethods.WinUsb_WritePipe(winUsbHandle, pipeId, buffer, bytesToWrite, ref bytesWritten, IntPtr.Zero))
         {
            string error = string.Format("WinUsb_WritePipe(pipeId: {0}) Write operation failed: {1}", pipeId, GetCustomErrorMessage());
            Logger.Error(error);
            throw new WinUsbException(error);
         }

         // A partial write is treated as a failure instead of being retried.
         if (bytesWritten != bytesToWrite)
         {
            string error = string.Format("WinUsb_WritePipe(pipeId: {0}) write data mismatch. Size: {1}, Actually written: {2}", pipeId, bytesToWrite, bytesWritten);
            Logger.Error(error);
            throw new WinUsbException(error);
         }
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private byte[] ReadPipeInternal(byte pipeId, int bytesToRead)
      {
         SafeWinUsbHandle winUsbHandle = _winUsbHandle;
         byte[] buffer = new byte[bytesToRead];
         int bytesRead = 0;

         if (!NativeMethods.WinUsb_ReadPipe(winUsbHandle, pipeId, buffer, bytesToRead, ref bytesRead, IntPtr.Zero))
         {
            // The error is captured at once, because the string formatting and logging that follow
            // can overwrite the thread's last Win32 error.
            var lastWin32Error = Marshal.GetLastWin32Error();
            string error = string.Format("WinUsb_ReadPipe(pipeId: {0}) Read operation failed: {1} ({2})", pipeId, GetCustomErrorMessage(lastWin32Error), lastWin32Error);

            // An aborted read, for example one cancelled during close, is reported as an empty
            // buffer rather than an exception.
            if (lastWin32Error == (int)Win32Error.ERROR_OPERATION_ABORTED)
            {
               Logger.Debug("USB I/O Read operation aborted");
               Logger.Trace(error);

               return EmptyBuffer;
            }

            // A transfer timeout set through PipeTransferTimeoutPolicy also gives an empty buffer,
            // so callers can't tell a timeout from a read of zero bytes.
            if (lastWin32Error == (int)Win32Error.ERROR_SEM_TIMEOUT)
            {
               Logger.Trace(error);
               return EmptyBuffer;
            }

            // These errors are still thrown, but they are logged only at trace level to keep the
            // expected failures out of the error log.
            if (lastWin32Error == (int)Win32Error.ERROR_BAD_COMMAND || lastWin32Error == (int)Win32Error.ERROR_GEN_FAILURE)
            {
               Logger.Trace(error);
            }
            else
            {
               Logger.Error(error);
            }

            throw new WinUsbException(error);
         }

         // A short read is treated as a failure, so callers must ask for exactly the number of
         // bytes the device sends.
         if (bytesRead != bytesToRead)
         {
            string error = string.Format("WinUsb_ReadPipe(pipeId: {0}) read data mismatch. Bytes requested: {1}, Actually read: {2}", pipeId, bytesToRead, bytesRead);
            Logger.Error(error);
            throw new WinUsbException(error);
         }

         return buffer;
      }

      private void InitializeWinUsb()
      {
         _inPipesList.Clear();
         _outPipesList.Clear();

         IntPtr winUsbHandle = IntPtr.Zero;

         if (!NativeMethods.WinUsb_Initialize(_deviceHandle, ref winUsbHandle))
         {
            string errorMessage = Win32Helpers.GetLastWin32ErrorMessage();
            throw new WinUsbException($"WinUsb_Initialize error for DevicePath '{_devicePathName}': " + errorMessage);
         }

         _winUsbHandle = new SafeWinUsbHandle(winUsbHandle);

         var infoBlock = new NativeMethods.USB_INTERFACE_DESCRIPTOR();
         if (!NativeMethods.WinUsb_QueryInterfaceSettings(_winUsbHandle, 0, ref infoBlock))
         {
            throw new WinUsbException($"WinUsb_QueryInterfaceSettings error for DevicePath '{_devicePathName}': " + Win32Helpers.GetLastWin32ErrorMessage());
         }

         var inPipes = new HashSet<byte>();
         var outPipes = new HashSet<byte>();

         // Pipe indexes run from 0 to bNumEndpoints - 1 on interface 0, alternate setting 0.
         for (int i = 0; i < infoBlock.bNumEndpoints; i++)
         {
            var pipeInfo = new NativeMethods.WINUSB_PIPE_INFORMATION();
            if (!NativeMethods.WinUsb_QueryPipe(_winUsbHandle, 0, (byte)i, ref pipeInfo))
            {
               throw new WinUsbException($"WinUsb_QueryPipe, pipe {i} failed for DevicePath '{_devicePathName}': " + Win32Helpers.GetLastWin32ErrorMessage());
            }

            PipeDirection pipeDirection = GetPipeDirection(pipeInfo.PipeId);
            // Only bulk endpoints become usable pipes, but policies are still applied to every
            // endpoint, including interrupt endpoints.
            if (pipeInfo.PipeType == NativeMethods.USBD_PIPE_TYPE.UsbdPipeTypeBulk)
            {
               if (pipeDirection == PipeDirection.In)
               {
                  inPipes.Add(pipeInfo.PipeId);
               }
               else
               {
                  outPipes.Add(pipeInfo.PipeId);
               }
            }

            // This runs for non-bulk endpoints too, so a policy that the driver rejects for one of
            // them makes the whole initialization fail.
            SetupPipePolicy(pipeInfo.PipeId, pipeDirection);
         }

         if (!inPipes.Any())
         {
            throw new WinUsbException("No ingoing pipes defined");
         }

         if (!outPipes.Any())
         {
            throw new WinUsbException("No outgoing pipes defined");
         }

         // The pipe sets are replaced only once both directions are known to be present, so a
         // failure leaves the earlier (cleared) sets in place.
         _inPipesList = inPipes;
         _outPipesList = outPipes;
         // HashSet order is not specified, so with several bulk pipes the default pipe is not
         // guaranteed to be the lowest endpoint address; set InPipeToUse or OutPipeToUse when it
         // matters.
         _defaultInPipe = _inPipesList.First();
         _defaultOutPipe = _outPipesList.First();

         SetPowerPolicyEnabled();
      }

      private void SetupPipePolicy(byte pipeId, PipeDirection pipeDirection)
      {
         // Short-packet handling is turned off and partial reads are turned on, so a read finishes
         // on a short packet instead of waiting for the full length.
         SetPipePolicyInternal(pipeId, IgnoreShortPacketsPolicy, (byte)0);
         // The transfer timeout policy takes a 4-byte value in milliseconds.
         int timeout = pipeDirection == PipeDirection.In ? (int)_readPipeTimeout.TotalMilliseconds : (int)_writePipeTimeout.TotalMilliseconds;
         SetPipePolicyInternal(pipeId, PipeTransferTimeoutPolicy, timeout);
         SetPipePolicyInternal(pipeId, AllowPartialReadsPolicy, (byte)1);
         SetPipePolicyInternal(pipeId, RawIoPolicy, (byte)0);
      }

      private TimeSpan GenericSetTimeout(TimeSpan timeout, TimeSpan currentTimeout, string name, byte pipe)
      {
         // Timeout.Infinite is -1, so a TimeSpan of exactly -1 tick works as a query: the current
         // value is returned and nothing changes.
         if (timeout.Ticks == Timeout.Infinite)
         {
            Logger.Debug("{0} : Read Current Timeout: {1} ms", name, currentTimeout.TotalMilliseconds);
            return currentTimeout;
         }

         if (timeout.TotalMilliseconds < 0)
         {
            throw new ArgumentOutOfRangeException(nameof(timeout));
         }

         Logger.Debug($"{name} : New timeout: {timeout.TotalMilliseconds} ms. Old timeout: {currentTimeout.TotalMilliseconds} ms");

         // Only the default pipe of that direction is updated; other pipes keep the timeout set
         // during initialization.
         if (timeout != currentTimeout)
         {
            SetPipePolicy(pipe, PipeTransferTimeoutPolicy, (int)timeout.TotalMilliseconds);
         }
         else if (Logger.IsDebugEnabled)
         {
            Logger.Debug($"{name} : Ignoring already-set value of {timeout.TotalMilliseconds}");
         }

         return timeout;
      }

      private void SetPowerPolicyEnabled()
      {
         // The suspend delay is given in milliseconds, and uint.MaxValue is the largest value
         // allowed, which in practice keeps the device from selective suspend.
         SetPowerPolicy(NativeMethods.PowerPolicyType.SUSPEND_DELAY, uint.MaxValue);
      }

      private void SetPipePolicyInternal(byte pipeId, int policyType, byte value)
      {
         // The value length (1 byte here, 4 bytes in the int overload) has to match what WinUSB
         // expects for that policy type, so the right overload must be picked for each policy.
         if (!NativeMethods.WinUsb_SetPipePolicy(_winUsbHandle, pipeId, policyType, 1, ref value))
         {
            throw new WinUsbException("WinUsb_SetPipePolicy failed: {0}", Win32Helpers.GetLastWin32ErrorMessage());
         }
      }

      private void SetPipePolicyInternal(byte pipeId, int policyType, int value)
      {
         if (!NativeMethods.WinUsb_SetPipePolicy1(_winUsbHandle, pipeId, policyType, 4, ref value))
         {
            throw new WinUsbException("WinUsb_SetPipePolicy failed: {0}", Win32Helpers.GetLastWin32ErrorMessage());
         }
      }

      private void MustBeInitialized()
      {
         if (!IsInitialized)
         {
            // Frame 3 skips GetCallingMethod, this method, and the validating helper to name the
            // public caller; inlining can shift which frame that is.
            throw new InvalidOperationException("Initialized has not been called (caller: " + GetCallingMethod(3) + ")");
         }

         if (_disposed)
         {
            throw new ObjectDisposedException("WinUsbDevice has been disposed (caller: " + GetCallingMethod(3) + ")");
         }
      }

      private void InitializeDevice()
      {
         var deviceHandle = NativeMethods.CreateFile(
            _devicePathName,
            FileAccess.ReadWrite,
            FileShare.ReadWrite,
            IntPtr.Zero,
            FileMode.Open,
            FileAttributes.Normal | FileFlagOverlapped,
            IntPtr.Zero);

         // The error must be read before any other call, and while the handle may still be
         // invalid.
         var lastWin32Error = Marshal.GetLastWin32Error();
         _deviceHandle = deviceHandle;

         if (_deviceHandle.IsInvalid)
         {
            // 0x02 is ERROR_FILE_NOT_FOUND; it is reported as FileNotFoundException so callers can
            // tell a missing device apart from other open failures.
            if (lastWin32Error == 0x02)
            {
               throw new FileNotFoundException("Device path not found: " + _devicePathName);
            }

            string errorMessage = Win32Helpers.GetMessage(lastWin32Error);
            throw new IOException("Device path could not be opened: " + _devicePathName + ", Error: " + errorMessage, lastWin32Error);
         }

         // Binding to the thread pool is what makes the completion callbacks of Overlapped.Pack
         // run; without it, asynchronous reads would never complete.
         if (!ThreadPool.BindHandle(_deviceHandle))
         {
            throw new InvalidOperationException("Unable to bind device handle to ThreadPool");
         }
      }

      private unsafe Task<AsyncReadResult> ReadPipeAsyncWorker(byte pipeId, int bytesToRead)
      {
         // RunContinuationsAsynchronously keeps awaiting code from running inline on the I/O
         // completion thread when the callback sets the result.
         _currentReadTcs = new TaskCompletionSource<AsyncReadResult>(TaskCreationOptions.RunContinuationsAsynchronously);
         var buffer = new byte[bytesToRead];

         NativeOverlapped* overlapped = CreateNativeOverlappedForRead(buffer);

         // The overlapped was packed before this check, so throwing here leaves that allocation
         // unreleased; the check comes after the task completion source is set, which leaves
         // _currentReadTcs non-null.
         if (_disposed)
         {
            throw new ObjectDisposedException("WinUsbDevice has been disposed");
         }

         // With an overlapped pointer, a false return does not mean failure by itself:
         // HandleAsyncReadResponse tells ERROR_IO_PENDING apart from real errors through the last
         // Win32 error, so no other native call may run in between.
         bool completedSynchronously = NativeMethods.WinUsb_ReadPipe(_winUsbHandle, pipeId, buffer, bytesToRead, IntPtr.Zero, overlapped);
         return HandleAsyncReadResponse(completedSynchronously, overlapped, buffer);
      }

      private unsafe Task<AsyncReadResult> HandleAsyncReadResponse(bool completedSynchronously, NativeOverlapped* nativeOverlapped, byte[] buffer)
      {
         TaskCompletionSource<AsyncReadResult> tcs = _currentReadTcs;

         // _currentReadTcs is cleared by the ReadAsync continuation; if it is already gone, an
         // empty result is returned instead of touching the native state.
         if (tcs == null)
         {
            return Task.FromResult(new AsyncReadResult(EmptyBuffer));
         }

         if (completedSynchronously)
         {
            // A synchronous completion still queues the completion callback to the thread pool,
            // and that callback reads the byte count, sets the result and frees this overlapped.
            return tcs.Task;
         }
         else
         {
            // Read the last error straight after WinUsb_ReadPipe, before any other P/Invoke or
            // logging call can overwrite it.
            var win32Error = Marshal.GetLastWin32Error();
            // While the read is pending, the completion callback owns the overlapped and the
            // pinned buffer; unpacking or freeing them here would leave the driver writing into
            // released memory.
            if (win32Error == (int)Win32Error.ERROR_IO_PENDING)
            {
               // returning with Overlapped pointers still valid!
               return tcs.Task;
            }

            // No longer IO_PENDING
            Overlapped.Unpack(nativeOverlapped);
            Overlapped.Free(nativeOverlapped);

            // A cancel from CancelPendingOperations wins over any later result, because TrySet*
            // calls on a completed source are ignored.
            if (tcs.Task.IsCanceled)
            {
               return tcs.Task;
            }

            // A pipe timeout is not an error: it gives an empty result, the same as the
            // synchronous read path.
            if (win32Error == (int)Win32Error.ERROR_SEM_TIMEOUT)
            {
               var result = new AsyncReadResult(EmptyBuffer);
               tcs.TrySetResult(result);
            }
            else
            {
               tcs.TrySetException(new WinUsbException("Exception in asynchronous read response", new Win32Exception(win32Error)));
            }
         }

         return tcs.Task;
      }

      private unsafe NativeOverlapped* CreateNativeOverlappedForRead(byte[] buffer)
      {
         var o = new Overlapped();

         // The callback runs on a thread-pool thread once the device handle has been bound by
         // InitializeDevice; it always unpacks and frees the overlapped in its finally block, so
         // code that reaches it must not free the same pointer again.
         NativeOverlapped* overlapped = o.Pack(delegate(uint code, uint bytes, NativeOverlapped* overlap)
         {
            try
            {
               TaskCompletionSource<AsyncReadResult> tcs = _currentReadTcs;

               if (tcs == null)
               {
                  return;
               }

               switch (code)
               {
                  case (uint)Win32Error.ERROR_SUCCESS:
                     int bytesRead = GetOverlappedReadBytes(overlap, tcs);
                     if (tcs.Task.IsFaulted)
                     {
                        return;
                     }

                     var result = new AsyncReadResult(buffer, bytesRead);
                     tcs.TrySetResult(result);
                     break;
                  case (uint)Win32Error.ERROR_SEM_TIMEOUT:
                     tcs.TrySetResult(new AsyncReadResult(EmptyBuffer));
                     break;
                  case (uint)Win32Error.ERROR_OPERATION_ABORTED:
                     tcs.TrySetCanceled();
                     break;
                  default:
                     tcs.TrySetException(new WinUsbException("Exception in overlapped IO setup", new Win32Exception((int)code)));
                     break;
               }
            }
            finally
            {
               try
               {
                  Overlapped.Unpack(overlap);
                  Overlapped.Free(overlap);
               }
               catch (Exception exception)
               {
                  Logger.Error(exception, "Exception releasing Overlapped structure");
               }
            }
         }, buffer);

         return overlapped;
      }

      private unsafe int GetOverlappedReadBytes(NativeOverlapped* nativeOverlapped, TaskCompletionSource<AsyncReadResult> tcs)
      {
         bool success = NativeMethods.WinUsb_GetOverlappedResult(_winUsbHandle, nativeOverlapped, out int bytesRead, false);
         if (!success)
         {
            string errorMessage = Win32Helpers.GetLastWin32ErrorMessage();
            tcs.TrySetException(new WinUsbException("WinUsb_GetOverlappedResult(failed: {0})", errorMessage));
         }

         return bytesRead;
      }

      private void CancelPendingOperations()
      {
         _currentReadTcs?.TrySetCanceled();
      }

      private void SetPowerPolicy(NativeMethods.PowerPolicyType policyType, uint delay)
      {
         IntPtr delayBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));

         try
         {
            Marshal.WriteInt32(delayBuffer, 0, (int)delay);

            bool success = NativeMethods.WinUsb_SetPowerPolicy(_winUsbHandle, policyType, sizeof(uint), delayBuffer);

            if (!success)
            {
               string errorMessage = Win32Helpers.GetLastWin32ErrorMessage();
               throw new WinUsbException($"WinUsb_SetPowerPolicy({policyType}, {delay}) failed: {errorMessage}");
            }
         }
         finally
         {
            Marshal.FreeHGlobal(delayBuffer);
         }
      }

      private enum PipeDirection
      {
         In,
         Out
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private static PipeDirection GetPipeDirection(int pipeId)
      {
         // Bit 7 of the endpoint address marks IN endpoints; for example, 0x81 is IN and 0x01 is
         // OUT.
         if ((pipeId & PipeDirectionInMask) != 0)
         {
            return PipeDirection.In;
         }

         return PipeDirection.Out;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private void ValidateInPipe(byte pipeId)
      {
         if (!_inPipesList.Contains(pipeId))
         {
            throw new WinUsbException($"Pipe '{pipeId:X}' is not ingoing");
         }
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private void ValidateOutPipe(byte pipeId)
      {
         if (!_outPipesList.Contains(pipeId))
         {
            throw new WinUsbException($"Pipe '{pipeId:X}' is not outgoing");
         }
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private void ValidatePipe(byte pipeId)
      {
         // Either direction is accepted, because pipe policies apply to IN and OUT pipes alike.
         if (_inPipesList.Contains(pipeId))
         {
            return;
         }

         if (_outPipesList.Contains(pipeId))
         {
            return;
         }

         throw new WinUsbException($"Invalid pipe '{pipeId}'");
      }

      private static string GetCustomErrorMessage()
      {
         try
         {
            var errorCode = Marshal.GetLastWin32Error();

            if (errorCode == (int)Win32Error.ERROR_SEM_TIMEOUT)
            {
               return "USB stack operation timed out";
            }

            return Win32Helpers.GetLastWin32ErrorMessage(errorCode);
         }
         catch (Exception)
         {
            // common fault for marshaled code, don't care about it...
         }

         return "<unknown>";
      }

      private static string GetCustomErrorMessage(int errorCode)
      {
         try
         {
            if (errorCode == (int)Win32Error.ERROR_SEM_TIMEOUT)
            {
               return "USB stack operation timed out";
            }

            return Win32Helpers.GetLastWin32ErrorMessage(errorCode);
         }
         catch (Exception)
         {
            // common fault for marshaled code, don't care about it...
         }

         return "<unknown>";
      }

      private static string GetCallingMethod(int frameCount = 2)
      {
         try
         {
            var stackFrame = new StackFrame(frameCount);
            MethodBase methodBase = stackFrame.GetMethod();

            if (methodBase == null)
            {
               return "<unknown>";
            }

            return methodBase.DeclaringType == null ? methodBase.Name : methodBase.DeclaringType.FullName + "." + methodBase.Name;
         }
         catch (Exception)
         {
            // common fault for marshaled code, don't care about it...
         }

         return "<unknown>";
      }

      #region override of Object.ToString

      /// <summary>
      /// Returns a <see cref="string"/> that represents this instance.
      /// </summary>
      /// <returns>
      /// A <see cref="string"/> that represents this instance.
      /// </returns>
      public override string ToString()
      {
         if (_disposed)
         {
            return "WinUsbDevice : Disposed!";
         }

         if (!IsInitialized)
         {
            return "WinUsbDevice : Not initialized yet";
         }

         // Shown only once initialized, because these base-class states are only meaningful then.
         return $"{_devicePathName} - Rebooted: {WasRebooted}, Attached: {IsAttached}";
      }

      #endregion

      private void CloseDown(bool disposing)
      {
         Logger.Debug("CloseDown(disposing: {0})", disposing);

         if (!IsInitialized)
         {
            return;
         }

         // The token is cancelled before the handles close, so queued WriteAsync work that has not
         // started yet does not run against a closed handle.
         if (_cancellationTokenSource != null)
         {
            try
            {
               _cancellationTokenSource.SafeCancel();
               _cancellationTokenSource.Dispose();
               _cancellationTokenSource = null;
            }
            catch (Exception exception)
            {
               Logger.Error(exception, $"Error canceling asynch reader: {exception.Message}");
            }
         }

         try
         {
            // This cancels the task only; the native read ends when the WinUSB handle is closed,
            // and the callback then sees ERROR_OPERATION_ABORTED.
            CancelPendingOperations();
         }
         catch (Exception exception)
         {
            Logger.Error(exception, "Error canceling pending operations");
         }

         if (_winUsbHandle != null)
         {
            bool invalidHandle = _winUsbHandle.IsInvalid;

            try
            {
               // The WinUSB handle is closed before the device handle it was created from.
               _winUsbHandle.Close();
               _winUsbHandle.Dispose();
            }
            catch (Exception exception)
            {
               Logger.Log(invalidHandle ? LogLevel.Trace : LogLevel.Debug, exception, "Error closing USB handle");
            }

            _winUsbHandle = null;
         }
         else
         {
            Logger.Debug("CloseDown: No USB handle");
         }

         if (_deviceHandle != null)
         {
            bool invalidHandle = _deviceHandle.IsInvalid;

            try
            {
               _deviceHandle.Close();
               _deviceHandle.Dispose();
            }
            catch (Exception exception)
            {
               Logger.Log(invalidHandle ? LogLevel.Trace : LogLevel.Debug, exception, "Error closing Device handle");
            }

            _deviceHandle = null;
         }
         else
         {
            Logger.Debug("CloseDown: No Device handle");
         }

         // Resetting this lets Initialize be called again after Close, but not after Dispose,
         // because _disposed is checked first.
         IsInitialized = false;
      }

      /// <summary>
      /// Releases unmanaged and - optionally - managed resources.
      /// </summary>
      /// <param name="disposing">
      /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged
      /// resources.
      /// </param>
      protected override void Dispose(bool disposing)
      {
         Logger.Debug("Dispose(disposing: {0})", disposing);

         // Cleanup happens only on explicit disposal; when called from the finalizer, the
         // SafeHandles release themselves.
         if (disposing)
         {
            if (!_disposed)
            {
               // The flag is set before CloseDown so that asynchronous paths already running see
               // the device as disposed.
               _disposed = true;

               ApiLoggingHelpers.LogLifetimeApiCall(Logger, "WinUsbDevice Dispose() : 0x{0:X4}", _objectId);

               NibelungGlobalCounters.LowLevelDevice.Close++;
               CloseDown(true);
            }
            else
            {
               Logger.Debug("Dispose: Already disposed");
            }
         }
      }
   }

   /// <summary>
   /// An exception specific to USB devices handled by WinUsb
   /// </summary>
   [Serializable]
   public class WinUsbException : DeviceException
   {
      #region constructors

      /// <summary>
      /// Initializes a new instance of the <see cref="WinUsbException"/> class.
      /// </summary>
      public WinUsbException()
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="WinUsbException"/> class.
      /// </summary>
      /// <param name="message">The message that describes the error.</param>
      public WinUsbException(string message)
         : base(message)
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="WinUsbException"/> class.
      /// </summary>
      /// <param name="message">The message that describes the error.</param>
      /// <param name="inner">Inner exception</param>
      public WinUsbException(string message, Exception inner)
         : base(message, inner)
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="WinUsbException"/> class.
      /// </summary>
      /// <param name="format">Format string for the error message</param>
      /// <param name="args">Parameters used in the format parameter</param>
      public WinUsbException(string format, params object[] args)
         : base(ExceptionHelpers.SafeStringFormat(format, args))
      {
      }

#pragma warning disable SA1600 // Elements should be documented

      protected WinUsbException(
         System.Runtime.Serialization.SerializationInfo info,
         System.Runtime.Serialization.StreamingContext context)
         : base(info, context)
      {
      }

#pragma warning restore SA1600 // Elements should be documented

      #endregion
   }

   /// <summary>
   /// An exception type used for USB devices handled by WinUsb.
   /// The same type is used regardless of if the error was detected
   /// in an async context or in a synchronous context.
   /// </summary>
   [Serializable]
   public class WinUsbTimeoutException : DeviceTimeoutException
   {
      #region constructors

      /// <summary>
      /// Initializes a new instance of the <see cref="WinUsbTimeoutException"/> class.
      /// </summary>
      public WinUsbTimeoutException()
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="WinUsbTimeoutException"/> class.
      /// </summary>
      /// <param name="message">The message that describes the error.</param>
      public WinUsbTimeoutException(string message)
         : base(message)
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="WinUsbTimeoutException"/> class.
      /// </summary>
      /// <param name="message">The message that describes the error.</param>
      /// <param name="inner">Inner exception</param>
      public WinUsbTimeoutException(string message, Exception inner)
         : base(message, inner)
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="WinUsbTimeoutException"/> class.
      /// </summary>
      /// <param name="format">Format string for the error message</param>
      /// <param name="args">Parameters used in the format parameter</param>
      public WinUsbTimeoutException(string format, params object[] args)
         : base(ExceptionHelpers.SafeStringFormat(format, args))
      {
      }

#pragma warning disable SA1600 // Elements should be documented

      protected WinUsbTimeoutException(
         System.Runtime.Serialization.SerializationInfo info,
         System.Runtime.Serialization.StreamingContext context)
         : base(info, context)
      {
      }

#pragma warning restore SA1600 // Elements should be documented

      #endregion
   }
}
