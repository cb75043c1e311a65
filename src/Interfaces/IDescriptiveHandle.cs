using System;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// A handle to a shown description, such as a busy session or an issue; disposing it removes
    /// the description.
    /// </summary>
    public interface IDescriptiveHandle : IDisposable
    {
        /// <summary>
        /// Gets or sets the text shown for this handle.
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Gets whether the handle has been disposed.
        /// </summary>
        bool IsClosed { get; }
    }
}
