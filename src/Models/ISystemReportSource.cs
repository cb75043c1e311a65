using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// A component that contributes information to a <see cref="SystemReport"/>.
    /// </summary>
    public interface ISystemReportSource
    {
        /// <summary>
        /// Adds this source's log files and service status to the report, as its contents ask.
        /// </summary>
        /// <param name="report">The report being prepared.</param>
        /// <param name="token">A <see cref="CancellationToken"/> that can be used to cancel the operation.</param>
        /// <returns>A <see cref="Task"/> representing the operation.</returns>
        Task PrepareReportAsync(SystemReport report, CancellationToken token);
    }
}
