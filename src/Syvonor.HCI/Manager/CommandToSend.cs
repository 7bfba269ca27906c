/*
 * Holds one queued HCI command: its opcode, the full packet bytes, a sequence identifier, a
 * connection handle value and an optional label for logs. The fields are read-only. The data array
 * is stored as given without a copy, so later changes to it show through Data.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Syvonor.Communication.Base.HCI;

namespace Syvonor.HCI.Manager
{
   public class CommandToSend
   {
      private readonly CommandOpcode _opcode;
      private readonly byte[] _data;
      private readonly long _identifier;
      private readonly string _extraInfo;
      private readonly int _connectionHandleValue;

      public CommandOpcode Opcode
      {
         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         get => _opcode;
      }

      public byte[] Data
      {
         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         get => _data;
      }

      public long Identifier
      {
         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         get => _identifier;
      }

      public string ExtraInfo
      {
         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         get => _extraInfo;
      }

      public int ConnectionHandleValue
      {
         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         get => _connectionHandleValue;
      }

      /// <summary>
      /// opcode and data must be non-null. extraInfo may be null, and a connectionHandleValue of -1
      /// is treated as "no connection" when the command is printed.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public CommandToSend(CommandOpcode opcode, byte[] data, long identifier, int connectionHandleValue, string extraInfo = null)
      {
         _opcode = opcode ?? throw new ArgumentNullException(nameof(opcode));
         _data = data ?? throw new ArgumentNullException(nameof(data));
         _identifier = identifier;
         _extraInfo = extraInfo;
         _connectionHandleValue = connectionHandleValue;
      }

      [ExcludeFromCodeCoverage]
      public override string ToString()
      {
         string GetConnectionHandleValue()
         {
            if (ConnectionHandleValue != -1)
            {
               return $", connectionHandleValue: {ConnectionHandleValue}";
            }

            return "";
         }

         // Produces text such as "Opcode: X (id: 5), 7 bytes to send", with ",
         // connectionHandleValue: n" added inside the brackets when a handle is set.
         return string.Format("Opcode: {0} (id: {1}{2}), {3} bytes to send", Opcode, Identifier, GetConnectionHandleValue(), Data.Length);
      }
   }
}
