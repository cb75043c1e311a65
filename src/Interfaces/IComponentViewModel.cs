using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// An entry in the component list: what the list shows, and the apply, revert and show steps
    /// that the main view model and the troubleshooter call.
    /// </summary>
    public interface IComponentViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the state shown beside the component.
        /// </summary>
        ComponentState State { get; }

        /// <summary>
        /// Saves the pending changes, scheduling the restarts they need.
        /// </summary>
        Task ApplyChangesAsync(IRestartScheduler restartScheduler);

        /// <summary>
        /// Discards the pending changes.
        /// </summary>
        void RevertChanges();

        /// <summary>
        /// Runs while the component is the detail component, until the token is cancelled.
        /// </summary>
        Task ShowComponentAsync(CancellationToken token);
    }
}
