/*
 * Pairs a command response with the pending command it answers, refusing null for either, and
 * exposes the response's success flag and its status as an HciErrorCode.
 */
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Core;
using Syvonor.Core.Domain;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Syvonor.HCI.Manager
{
	public class SendResult<T> where T : CommandResponseBase
	{
		private readonly PendingCommand _pendingCommand;

		/// <exception cref="System.ArgumentNullException"><paramref name="response"/> is null</exception>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static explicit operator T(SendResult<T> response)
		{
			if (response == null)
				throw new ArgumentNullException(nameof(response));

			return response.Result;
		}

		/// <exception cref="System.ArgumentNullException"><paramref name="result"/> is null</exception>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SendResult(T result, PendingCommand pendingCommand)
		{
			// Both arguments are checked here, so Result and _pendingCommand are never null once
			// the object is built.
			Result = result.ThrowIfNull(nameof(result));
			_pendingCommand = pendingCommand ?? throw new ArgumentNullException(nameof(pendingCommand));
		}

		public T Result
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get;
		}

		public PendingCommand PendingCommand
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				if (_pendingCommand == null)
					throw new InvalidOperationException("Result has been setup without a pending command");

				return _pendingCommand;
			}
		}

		public bool IsSuccess
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Result.IsSuccess; }
		}

		public HciErrorCode Status
		{
			// The raw Status of the response is cast to HciErrorCode, and an enum cast does no
			// range check.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (HciErrorCode)this.Result.Status; }
		}

		[ExcludeFromCodeCoverage]
		public override string ToString() => $"{nameof(SendResult<T>)}<{typeof(T).Name}>: [{nameof(PendingCommand)}: {PendingCommand}, {nameof(Status)}: {Status}, {nameof(Result)}: {Result}]";
	}
}
