using System;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// The component for the SMTP service.
    /// </summary>
    public interface ISmtpSkylineServiceComponentViewModel : IConfigurableSkylineServiceComponentViewModel
    {
        /// <summary>
        /// Raised when the password is cleared, so the view clears its password box.
        /// </summary>
        event EventHandler PasswordCleared;

        /// <summary>
        /// Gets or sets the password, as typed in the view's password box.
        /// </summary>
        string Password { get; set; }
    }
}
