using System;
using NationalInstruments.Skyline.ServerConfigurator.Models;

namespace NationalInstruments.Skyline.ServerConfigurator.Interfaces
{
    /// <summary>
    /// The account a service runs as.
    /// </summary>
    public interface IUserAccountViewModel
    {
        /// <summary>
        /// Raised when the password is cleared, so the view clears its password box.
        /// </summary>
        event EventHandler UserAccountPasswordCleared;

        /// <summary>
        /// Gets or sets the clear text password, as typed in the view's password box.
        /// </summary>
        string UserAccountPassword { get; set; }

        /// <summary>
        /// Gets or sets the kind of account, as chosen in the view.
        /// </summary>
        UserAccountType UserAccountType { get; set; }

        /// <summary>
        /// Sets the account from its security identifier.
        /// </summary>
        void SetUserAccountSid(string sid);
    }
}
