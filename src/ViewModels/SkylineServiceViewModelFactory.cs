/*
 * Chooses the view model for a service. A service whose group does not exactly match the default
 * group name always gets the generic view model. Within the default group, four service names get
 * dedicated view models, built with the shared notifier and, for three of them, the message-bus
 * connection. Any other name falls back to the generic one.
 */
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    internal sealed class SkylineServiceViewModelFactory
    {
        /// <summary>
        /// The same connection and notifier instances are handed to every view model this factory
        /// creates.
        /// </summary>
        public SkylineServiceViewModelFactory(MessageBusConnection connection, IApplicationNotifier notifier)
        {
            _connection = connection;
            _notifier = notifier;
        }

        public ISkylineServiceComponentViewModel CreateViewModel(SkylineService service)
        {
            // If it's not the default service group, we use the generic view model
            if (service.ServiceGroup != SkylineEnvironmentConstants.DefaultServiceGroupName)
            {
                return new GenericSkylineServiceComponentViewModel(service);
            }

            // Names are matched exactly with case-sensitive string comparison, so a differently
            // cased name falls to the generic default.
            switch (service.Name)
            {
                case "FileIngestion":
                    return new FileIngestionSkylineServiceComponentViewModel(service, _connection, _notifier);
                case "FileMoving":
                    return new FileMovingSkylineServiceComponentViewModel(service, _notifier);
                case "NotebookExecution":
                    return new NotebookExecutionSkylineServiceComponentViewModel(service, _connection, _notifier);
                case "Smtp":
                    return new SmtpSkylineServiceComponentViewModel(service, _connection, _notifier);

                default:
                    return new GenericSkylineServiceComponentViewModel(service);
            }
        }

        private readonly MessageBusConnection _connection;
        private readonly IApplicationNotifier _notifier;
    }
}
