/*
 * Queues outgoing HCI command packets and hands them to the transport one at a time while the
 * controller has free command buffers. SendCommandAsync registers a pending response with the
 * issued-command manager, fills in the length byte, and queues the packet, replacing or
 * de-duplicating some opcodes. It then signals the communication manager and awaits the response,
 * retrying LMP transaction collisions up to five times, 200 ms apart. The transport pulls packets
 * through GetCommandToSend, which spends one buffer credit per packet or else marks the queue
 * stalled. SetCommandBuffers restores the credits and signals again if the queue was stalled. The
 * queue, the credit count and the stalled flag share _commandLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Logging;

using Syvonor.HCI.Exceptions;

namespace Syvonor.HCI.Manager
{
   public class CommandManager : ICommandManager
   {
      private readonly ICommunicationManager _communicationManager;
      private readonly IIssuedCommandManager _issuedCommandManager;
      private readonly IPerfCounterHelper _perfCounterHelper;
      /// <summary>
      /// Guards the queue, the credit count and the stalled flag, and is also held while a pending
      /// command is signalled.
      /// </summary>
      private readonly object _commandLock;

      /// <summary>
      /// Not readonly because the replace and de-duplicate paths swap in a rebuilt queue.
      /// </summary>
      private Queue<CommandToSend> _commandsToSend;

      private static ILogger Logger => LogManager.GetLogger<CommandManager>();

      /// <summary>
      /// These three counters are shown as &lt;added/replaced/removed&gt; at the front of
      /// GetCommandsInQueueAsText.
      /// </summary>
      private long _totalAddedCommands;
      private long _totalReplacedCommands;
      private long _totalRemovedCommands;
      /// <summary>
      /// Counts how many packets the controller can take right now. GetCommandToSend decrements it
      /// and SetCommandBuffers overwrites it.
      /// </summary>
      private int _freeCommandBuffers;
      private long _commandIdentifier;
      /// <summary>
      /// Set when a packet was waiting but no credit was left, so that the next SetCommandBuffers
      /// raises a fresh send signal.
      /// </summary>
      private bool _commandsStalled;

      public virtual int FreeCommandBuffers => _freeCommandBuffers;

      /// <summary>
      /// Both counts read the queue without taking _commandLock.
      /// </summary>
      public virtual int CommandsInQueue => _commandsToSend.Count;

      public virtual bool AnyPendingCommands => _commandsToSend.Count > 0;

      public CommandManager(
         ICommunicationManager communicationManager,
         IIssuedCommandManager issuedCommandManager,
         IPerfCounterHelper perfCounterHelper)
      {
         _commandLock = new object();
         _commandsToSend = new Queue<CommandToSend>();

         _communicationManager = communicationManager ?? throw new ArgumentNullException(nameof(communicationManager));
         _issuedCommandManager = issuedCommandManager ?? throw new ArgumentNullException(nameof(issuedCommandManager));
         _perfCounterHelper = perfCounterHelper ?? throw new ArgumentNullException(nameof(perfCounterHelper));
         // Starts with one credit. The stalled flag is still false at this point, so no send
         // signal is raised.
         ResetFreeCommandBuffers();

         Logger.Debug("Instantiating {0}()", GetType().Name);
      }

      public virtual void FindAndSignalPendingCommand(CommandOpcode opcode, CommandResponseBase response)
      {
         lock (_commandLock)
         {
            _issuedCommandManager.FindAndSignalCommand(opcode, response);
         }
      }

      public void CancelCommand(CommandOpcode opcode, int connectionHandleValue, CommandResponseBase response)
      {
         _issuedCommandManager.CancelCommand(opcode, connectionHandleValue, response);
      }

      public void CancelAllCommandsForConnection(int connectionHandleValue, byte hciErrorCode)
      {
         _issuedCommandManager.CancelAllCommandsForConnection(connectionHandleValue, hciErrorCode);
      }

      /// <summary>
      /// Returns null when the queue is empty or no credit is free. The first emptiness check skips
      /// the lock, so it is repeated under the lock in case another caller took the last packet.
      /// </summary>
      public virtual CommandToSend GetCommandToSend()
      {
         CommandToSend cmdToSend = null;

         // Early exit if we don't have commands to send (for testing)
         if (_commandsToSend.Count == 0)
         {
            return cmdToSend;
         }

         // We have commands to send...
         lock (_commandLock)
         {
            // Make sure we haven't been stolen that last command-buffer
            if (_commandsToSend.Count == 0)
            {
               return cmdToSend;
            }

            if (_freeCommandBuffers > 0)    // Do we have a free command-buffer?
            {
               // Each dequeued packet costs one credit. With one credit, a second call before
               // SetCommandBuffers returns null and marks the queue stalled.
               _ = Interlocked.Decrement(ref _freeCommandBuffers);

               cmdToSend = _commandsToSend.Dequeue();

               if (Logger.IsDebugEnabled)
               {
                  Logger.Debug("GetCommandToSend: {0}(Id: {1}, args: {2})", cmdToSend.Opcode, cmdToSend.Identifier, cmdToSend.Data.ToHexString(false));
               }

               return cmdToSend;
            }

            // if we reach this point then the host is out of command-buffers
            _commandsStalled = true;

            if (Logger.IsWarnEnabled)
            {
               string cmdsInQueue = GetCommandsInQueueAsText();

               Logger.Warn("Out of command-buffers (Queue: [{0}])", cmdsInQueue);
            }
         }

         return cmdToSend;
      }

      /// <summary>
      /// Sets the count back to one credit.
      /// </summary>
      public virtual void ResetFreeCommandBuffers()
      {
         SetCommandBuffers(1);
      }

      /// <summary>
      /// Replaces the credit count rather than adding to it. The send signal is raised outside the
      /// lock, once per stall.
      /// </summary>
      public virtual void SetCommandBuffers(int freeBuffers)
      {
         bool sendEvent = false;

         int oldFreeBuffers;

         lock (_commandLock)
         {
            oldFreeBuffers = Interlocked.Exchange(ref _freeCommandBuffers, freeBuffers);

            if (_commandsStalled)
            {
               _commandsStalled = false;
               sendEvent = true;
            }
         }

         if (sendEvent)
         {
            _communicationManager.SignalHciPacketToSend();
         }

         Logger.Debug("Setting Free-Command-Buffers : {0} (was {1})", freeBuffers, oldFreeBuffers);
      }

      private const int MAX_TRIES = 5;
      private const int RETRY_DELAY_MS = 200;

      // We explicitly don't check if the link is connected here as certain commands (eg, Disconnect)
      // can "mess up" if we exit at this point.

      public virtual async Task<SendResult<T>> SendCommandAsync<T>(CommandOpcode commandOpCode, byte[] data, int connectionHandleValue, CancellationToken cancellationToken, TimeSpan? timeout = null, string extraInfo = null) where T : CommandResponseBase
      {
         // Only LMP_ERROR_TRANSACTION_COLLISION is retried, whether it comes back as the result
         // status or is thrown as HciCommandStatusException. Each retry queues a new command with
         // a new identifier from the same data array. If every attempt collides, the tries run at
         // retry 0 to 4 with a 200 ms wait before tries 1 to 4, and the last result is returned or
         // the last exception rethrown.
         Exception failedException = null;

         for (int retry = 0; retry < MAX_TRIES; retry++)
         {
            if (retry > 0)
            {
               Logger.Debug("Wait {0} ms before retrying", RETRY_DELAY_MS);

               // The wait honours the cancellation token, so cancelling during a wait throws out
               // of the loop.
               await Task.Delay(RETRY_DELAY_MS, cancellationToken).ConfigureAwait(false);

               Logger.Debug("Retrying HCI {0} {1} / {2} ...", commandOpCode, retry, MAX_TRIES);
            }

            try
            {
               SendResult<T> result = await this.SendCommandWorkerAsync<T>(commandOpCode, data, connectionHandleValue, cancellationToken, timeout, extraInfo).ConfigureAwait(false);

               // Counted for every response received, collisions included.
               _perfCounterHelper.Hci_IncrCommandsSend();

               if (result.Status == HciErrorCode.LMP_ERROR_TRANSACTION_COLLISION)
               {
                  _perfCounterHelper.Hci_IncrLmpErrors();

                  Logger.Warn("HCI {0} failed with LMP Collision Error as status. Try {1} / {2}", commandOpCode, retry + 1, MAX_TRIES);

                  if (retry >= MAX_TRIES - 1)
                  {
                     return result;
                  }
               }
               else
               {
                  return result;
               }
            }
            catch (HciCommandStatusException x)
            {
               Logger.Warn("HCI {0} LMP Collision Error. Try {1} / {2}", commandOpCode, retry + 1, MAX_TRIES);

               if ((x.Status != HciErrorCode.LMP_ERROR_TRANSACTION_COLLISION) ||
                   (retry >= MAX_TRIES - 1))
               {
                  // ExceptionDispatchInfo rethrows with the original stack trace kept.
                  ExceptionDispatchInfo.Capture(x).Throw();
               }

               failedException = x;
            }
         }

         // if we reach here then we have failed but don't yet know why
         if (failedException == null)
         {
            throw new HciCommandException(commandOpCode, "Command failed after {0} attempts", MAX_TRIES);
         }

         throw failedException;
      }

      /// <summary>
      /// Registers a pending response for an opcode and connection without queuing any packet, so a
      /// later response can be awaited through the returned PendingCommand.
      /// </summary>
      public virtual PendingCommand PrepareSecondaryResponse(CommandOpcode commandOpcode, int connectionHandleValue)
      {
         return _issuedCommandManager.PrepareCommand(commandOpcode, connectionHandleValue);
      }

      private async Task<SendResult<T>> SendCommandWorkerAsync<T>(
         CommandOpcode opcode, byte[] data, int connectionHandleValue, CancellationToken cancellationToken, TimeSpan? timeout = null, string extraInfo = null)
         where T : CommandResponseBase
      {
         if (opcode == null)
         {
            throw new ArgumentNullException(nameof(opcode));
         }

         if (data == null)
         {
            throw new ArgumentNullException(nameof(data));
         }

         // Besides the 255-byte cap, the array must hold at least the two opcode bytes and the
         // length byte, because data[2] is written below. For example, a 7-byte array gets length
         // byte 4. The caller's array is changed in place.
         if (data.Length > byte.MaxValue)
         {
            throw new ArgumentException(@"Parameter data exceed " + byte.MaxValue + @" bytes", nameof(data));
         }

         // Prepare now before sending the command
         PendingCommand pendingSignal = _issuedCommandManager.PrepareCommand(opcode, connectionHandleValue);

         // byte 2 is the length of the parameters - we know it now so set it here.
         data[2] = (byte)(data.Length - 3);                  // data[0] and data[1] is the opcode so they do not count.  data[2] is the length.

         // The post-increment gives identifiers 0, 1, 2 and so on, in call order.
         CommandToSend newCommand = new CommandToSend(opcode, data, _commandIdentifier++, connectionHandleValue, extraInfo);

         // The packet is queued before the signal so the transport finds it when it calls
         // GetCommandToSend.
         ReplaceOrAddCommandToQueue(newCommand);
         _communicationManager.SignalHciPacketToSend();

         // The awaited response is wrapped together with its PendingCommand.
         return new SendResult<T>(await pendingSignal.WaitForResponseAsync<T>(connectionHandleValue, timeout, cancellationToken).ConfigureAwait(false), pendingSignal);
      }

      private void ReplaceOrAddCommandToQueue(CommandToSend command)
      {
         lock (_commandLock)
         {
            Action replaceOrEnqueuto;

            // Only one LeSetHostChannelClassification is kept queued: a newer one takes the place
            // of the first queued one and keeps that queue position.
            if (command.Opcode == CommandOpcode.LeSetHostChannelClassification)
            {
               replaceOrEnqueuto = ReplaceChannelClassification;
            }
            else if (command.Opcode == CommandOpcode.LeConnectionUpdate)
            {
               replaceOrEnqueuto = DeDupLeConnectionUpdate;
            }
            else
            {
               replaceOrEnqueuto = NonDuplicateChannel;
            }

            void NonDuplicateChannel()
            {
               _commandsToSend.Enqueue(command);
               _ = Interlocked.Increment(ref _totalAddedCommands);
            }

            void ReplaceChannelClassification()
            {
               var tempCopy = _commandsToSend.ToArray();
               int ix = Array.FindIndex(tempCopy, x => x.Opcode == command.Opcode);

               if (ix < 0)
               {
                  _commandsToSend.Enqueue(command);
                  _ = Interlocked.Increment(ref _totalAddedCommands);
               }
               else
               {
                  tempCopy[ix] = command;
                  _commandsToSend = new Queue<CommandToSend>(tempCopy);
                  _ = Interlocked.Increment(ref _totalReplacedCommands);
               }
            }

            void DeDupLeConnectionUpdate()
            {
               var x = _commandsToSend.ToList();
               var y = x.Where(c => c.Opcode != command.Opcode || c.ConnectionHandleValue != command.ConnectionHandleValue).ToList();

               if (x.Count != y.Count)
               {
                  _commandsToSend = new Queue<CommandToSend>(y);
                  _commandsToSend.Enqueue(command);
                  // Counted once as removed, however many entries were dropped, and not counted as
                  // added.
                  _ = Interlocked.Increment(ref _totalRemovedCommands);
               }
               else
               {
                  _commandsToSend.Enqueue(command);
                  _ = Interlocked.Increment(ref _totalAddedCommands);
               }
            }

            replaceOrEnqueuto.Invoke();
         }
      }

      /// <summary>
      /// Builds text such as "&lt;added/replaced/removed&gt; " followed by each queued opcode, its
      /// optional extra info, its id and, when set, its connection handle. It reads the queue
      /// without locking and is called from GetCommandToSend while the lock is held.
      /// </summary>
      public string GetCommandsInQueueAsText()
      {
         var commandNames = _commandsToSend.Select(c => c.Opcode + GetExtraInfo(c) + " (id: " + c.Identifier + GetConnectionHandleValue(c) + ")");

         return "<" + _totalAddedCommands + "/" + _totalReplacedCommands + "/" + _totalRemovedCommands + "> " + string.Join(", ", commandNames);
      }

      internal static string GetExtraInfo(CommandToSend command)
      {
         if (!string.IsNullOrEmpty(command.ExtraInfo))
         {
            return " (" + command.ExtraInfo + ")";
         }

         return string.Empty;
      }

      internal static string GetConnectionHandleValue(CommandToSend command)
      {
         // -1 marks a command with no connection handle, and then the handle is left out of the
         // text.
         if (command.ConnectionHandleValue != -1)
         {
            return $", connectionHandleValue: {command.ConnectionHandleValue}";
         }

         return "";
      }
   }
}
