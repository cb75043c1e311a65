using System;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// A <see cref="SkylineServiceComponentViewModel"/> that displays no details beyond its service status.
    /// </summary>
    public sealed class GenericSkylineServiceComponentViewModel : SkylineServiceComponentViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GenericSkylineServiceComponentViewModel"/> class.
        /// </summary>
        /// <param name="service">The service represented by this component.</param>
        public GenericSkylineServiceComponentViewModel(SkylineService service)
            : base(service)
        {
        }

        /// <inheritdoc/>
        public override bool HasDetails
        {
            get { return false; }
        }

        /// <inheritdoc/>
        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // This component has no details to apply, so a call always returns a faulted task
            // instead of throwing synchronously; awaiting it raises NotImplementedException.
            return Task.FromException(new NotImplementedException());
        }

        /// <inheritdoc/>
        public override void RevertChanges()
        {
            // Like ApplyChangesAsync: a generic service has nothing to revert.
            throw new NotImplementedException();
        }
    }
}
