/*
 * Progress sink that Noahlink2Updater implements and hands to BleControllerImpl: explicit reports
 * with operation, level and percentage, updates that compute the percentage, and a final 100%
 * report.
 */
using Syvonor.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Updater
{
    internal interface IProgress
    {
        Task ReportProgressAsync(string operation, LogLevel logLevel, int percentComplete, string format, CancellationToken cancellationToken, params object[] args);
        Task UpdateReportProgressAsync(string operation, string format, CancellationToken cancellationToken, params object[] args);
        Task UpdateReportProgressAsync(string format, CancellationToken cancellationToken, params object[] args);
        Task UpdateReportProgressSetMaxAsync(CancellationToken cancellationToken);
    }
}
