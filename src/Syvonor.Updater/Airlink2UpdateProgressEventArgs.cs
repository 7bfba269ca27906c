/*
 * Carries one progress update of a firmware update run as event data: the operation name, a
 * message, a percentage and an error flag, all read-only and set once in the constructor.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Updater
{
    [ExcludeFromCodeCoverage]
    public class Airlink2UpdateProgressEventArgs : EventArgs
    {                              
        public int PercentageComplete { get; }
        public string OperationInProgress { get; }
        public string Message { get; }
        public bool IsError { get; }

        public Airlink2UpdateProgressEventArgs(string operationInProgress, string message, int percentageComplete, bool isError)
        {
            // Percentages must lie in 0 to 100 inclusive; any other value throws before any
            // property is set.
            if (percentageComplete < 0 || percentageComplete > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(percentageComplete));
            }

            Message = message ?? throw new ArgumentNullException(nameof(message));
            OperationInProgress = operationInProgress ?? throw new ArgumentNullException(nameof(operationInProgress));
            PercentageComplete = percentageComplete;
            IsError = isError;
        }
    }
}
