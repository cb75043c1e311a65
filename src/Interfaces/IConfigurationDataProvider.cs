using System;
using System.ComponentModel;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// A part of a service's configuration that validates its own value.
    /// </summary>
    public interface IConfigurationDataProvider : INotifyDataErrorInfo
    {
        /// <summary>
        /// Raised when the value changes.
        /// </summary>
        event EventHandler ValueChanged;

        /// <summary>
        /// Gets the current validation error, or null.
        /// </summary>
        string ValidationError { get; }
    }
}
