/*
 * Collapses runs of consecutive LeSetAddressResolutionEnable commands, and runs of consecutive
 * LeClearResolvingList commands, keeping only the last command of each run. The input queue is
 * drained and a new queue is returned, with the original order otherwise kept.
 */
using System;
using System.Collections.Generic;
using Syvonor.Communication.Base.HCI;

namespace Syvonor.HCI.Manager
{
   public class CommandQueueSimplifier : ICommandQueueSimplifier
   {
      public Queue<CommandToSend> Simplify(Queue<CommandToSend> commands)
      {
         if (commands == null)
            throw new ArgumentNullException(nameof(commands));

         // With fewer than two items, the same queue instance is returned without being drained.
         if (commands.Count < 2)
            return commands;

         var reducedQueue = new List<CommandToSend>();
         CommandToSend lastlyAdded = null;

         do
         {
            var current = commands.Dequeue();

            if (lastlyAdded != null)
            {
               // For example, [E1, E2, C1, C2, E3] becomes [E2, C2, E3]: E2 replaces E1, C2
               // replaces C1, and E3 follows C2, so it is kept.
               if (current.Opcode == CommandOpcode.LeSetAddressResolutionEnable && lastlyAdded.Opcode == CommandOpcode.LeSetAddressResolutionEnable)
               {
                  reducedQueue.Remove(lastlyAdded);
                  reducedQueue.Add(current);
                  lastlyAdded = current;
                  continue;
               }

               if (current.Opcode == CommandOpcode.LeClearResolvingList && lastlyAdded.Opcode == CommandOpcode.LeClearResolvingList)
               {
                  reducedQueue.Remove(lastlyAdded);
                  reducedQueue.Add(current);
                  lastlyAdded = current;
                  continue;
               }
            }

            reducedQueue.Add(current);
            lastlyAdded = current;
         } while (commands.Count > 0);

         return new Queue<CommandToSend>(reducedQueue);
      }
   }
}
