/*
 * Tests the generic Skyline service component that the factory creates for a service it has no
 * details for. The tests check how each service state maps to the component's state, Status text
 * and IsRunning, and how the service group is shown in FullName.
 */
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using Xunit;

namespace NationalInstruments.Skyline.ServerConfigurator.Tests
{
    public class SkylineServiceComponentTests
    {
        /// <summary>
        /// States that are waiting or unknown map to None, stopped or failing states map to Bad,
        /// and Live and Registered map to Good. An undefined value such as 99 is treated as
        /// Unknown.
        /// </summary>
        [Theory]
        [InlineData(ServiceState.AwaitingDependencies, ComponentState.None, "AwaitingDependencies")]
        [InlineData(ServiceState.Manual, ComponentState.None, "Manual")]
        [InlineData(ServiceState.Starting, ComponentState.None, "Starting")]
        [InlineData(ServiceState.Unknown, ComponentState.None, "Unknown")]
        [InlineData(ServiceState.Dead, ComponentState.Bad, "Dead")]
        [InlineData(ServiceState.Disabled, ComponentState.Bad, "Disabled")]
        [InlineData(ServiceState.Error, ComponentState.Bad, "Error")]
        [InlineData(ServiceState.ShuttingDown, ComponentState.Bad, "ShuttingDown")]
        [InlineData(ServiceState.Stopped, ComponentState.Bad, "Stopped")]
        [InlineData(ServiceState.Unresponsive, ComponentState.Bad, "Unresponsive")]
        [InlineData(ServiceState.Live, ComponentState.Good, "Live")]
        [InlineData(ServiceState.Registered, ComponentState.Good, "Registered")]
        [InlineData((ServiceState)99, ComponentState.None, "Unknown")]
        public void ServiceState_MapsToStateAndStatus(ServiceState serviceState, ComponentState state, string status)
        {
            // The name and default group only produce a generic component and carry no meaning
            // beyond that.
            var component = Create("Alarm", SkylineEnvironmentConstants.DefaultServiceGroupName);
            // A component starts Unknown and ignores a repeated state, so it first leaves it.
            component.ServiceState = serviceState == ServiceState.Live ? ServiceState.Dead : ServiceState.Live;

            component.ServiceState = serviceState;

            Assert.Equal(state, component.State);
            // Status is the localized string whose resource key is the state's name, for example
            // "Dead".
            Assert.Equal(LocalizedStrings.ResourceManager.GetString(status), component.Status);
            // Only a Good state counts as running.
            Assert.Equal(state == ComponentState.Good, component.IsRunning);
            // An out-of-range state is stored as Unknown, and every defined state is stored as
            // given.
            Assert.Equal(status == "Unknown" ? ServiceState.Unknown : serviceState, component.ServiceState);
        }

        /// <summary>
        /// The default group, an empty group and a null group all give the bare name. Any other
        /// group is appended after a dot, so "Backup" gives "Alarm.Backup".
        /// </summary>
        [Theory]
        [InlineData("Backup", "Alarm.Backup", true)]
        [InlineData(SkylineEnvironmentConstants.DefaultServiceGroupName, "Alarm", false)]
        [InlineData("", "Alarm", false)]
        [InlineData(null, "Alarm", false)]
        public void FullName_CarriesOnlyANonDefaultServiceGroup(string group, string fullName, bool nonDefault)
        {
            var component = Create("Alarm", group);

            Assert.Equal(fullName, component.FullName);
            Assert.Equal(nonDefault, component.HasNonDefaultServiceGroup);
            // Name never includes the group.
            Assert.Equal("Alarm", component.Name);
        }

        /// <summary>
        /// Creates the component as the service manager does for a service with no details.
        /// </summary>
        private static SkylineServiceComponentViewModel Create(string name, string group)
        {
            // No connection is given, because these tests only set state and read names.
            var factory = new SkylineServiceViewModelFactory(null, new TestNotifier());
            // The factory must return the generic type for a service it has no specific view model
            // for.
            return Assert.IsType<GenericSkylineServiceComponentViewModel>(factory.CreateViewModel(new SkylineService(name, group)));
        }
    }
}
