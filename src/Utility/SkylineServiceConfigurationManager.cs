/*
 * Loads and saves one configuration section for a named service over a message bus connection.
 * LoadConfigurationAsync connects, requests every key of the section and stores the returned
 * dictionary in Configuration. SaveConfigurationAsync requires a completed load, sends the whole
 * dictionary back with the current user name, and then asks the restart scheduler to restart the
 * service. Failures in connecting or messaging are wrapped in SkylineException with a localized
 * message naming the stage that failed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    /// <summary>
    /// Handles loading and saving configuration of Skyline services
    /// </summary>
    public sealed class SkylineServiceConfigurationManager
    {
        /// <summary>
        /// One connection is shared by load and save, and ConnectAsync is called before each
        /// request.
        /// </summary>
        private readonly MessageBusConnection _connection;
        private readonly string _name;
        private readonly string _section;

        /// <summary>
        /// Skyline service name
        /// </summary>
        /// <param name="serviceName">String specifying service</param>
        /// <param name="section">String specifying configuration section</param>
        public SkylineServiceConfigurationManager(string serviceName, string section, MessageBusConnection connection)
        {
            _name = serviceName;
            _connection = connection;
            _section = section;
        }

        /// <summary>
        /// In-memory copy of configuration
        /// </summary>
        public Dictionary<string, string> Configuration { get; private set; }

        /// <summary>
        /// The dictionary returned is the same object stored in Configuration, so changes made to
        /// it are what SaveConfigurationAsync later sends.
        /// </summary>
        public async Task<Dictionary<string, string>> LoadConfigurationAsync(CancellationToken token)
        {
            try
            {
                await _connection.ConnectAsync(token);
            }
            catch (Exception e)
            {
                // Connection and request failures use different labels in the message, so callers
                // can tell which stage broke. The original exception is kept as the inner
                // exception.
                throw new SkylineException(string.Format(LocalizedStrings.UnableToConnectToServiceError, "RabbitMQ"), e);
            }

            var configurationGetKeysRequest = new ConfigurationGetKeysRequest(_section);

            ConfigurationGetKeysResponse response;

            try
            {
                response = await _connection.PublishSynchronousMessageAsync<ConfigurationGetKeysResponse>(configurationGetKeysRequest, msg => msg.ToConfigurationGetKeysResponse(), token);
            }
            catch (Exception e)
            {
                throw new SkylineException(string.Format(LocalizedStrings.UnableToConnectToServiceError, "Configuration"), e);
            }

            Configuration = response.Keys;

            return Configuration;
        }

        /// <summary>
        /// Saves current in-memory configuration to the configuration service
        /// </summary>
        public async Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            // Configuration is null until a load succeeds, so there is nothing to send before
            // that.
            if (Configuration == null)
            {
                throw new InvalidOperationException("Configuration hasn't been loaded");
            }

            try
            {
                // Save passes CancellationToken.None throughout, so it cannot be cancelled once
                // started.
                await _connection.ConnectAsync(CancellationToken.None);
            }
            catch (Exception e)
            {
                throw new SkylineException(string.Format(LocalizedStrings.UnableToConnectToServiceError, "RabbitMQ"), e);
            }

            // The whole section is sent, not only changed keys, stamped with the operating system
            // user name.
            var configurationSetKeysRequest = new ConfigurationSetKeysRequest(Environment.UserName, _section, Configuration);

            try
            {
                await _connection.PublishSynchronousMessageAsync<ConfigurationSetKeysResponse>(configurationSetKeysRequest,
                    msg => msg.ToConfigurationSetKeysResponse(), CancellationToken.None);
            }
            catch (Exception e)
            {
                throw new SkylineException(string.Format(LocalizedStrings.UnableToConnectToServiceError, "Configuration"), e);
            }

            // Reached only when the set request returned without an exception, so a failed save
            // schedules no restart.
            restartScheduler.ScheduleSkylineServiceRestart(_name);
        }
    }
}
