namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// Defines the Windows account a service runs as.
    /// </summary>
    internal sealed class UserAccountConfiguration
    {
        /// <summary>
        /// Gets or sets the name of the account, or its SID prefixed with "*".
        /// </summary>
        public string UserAccountName { get; set; }

        /// <summary>
        /// Gets or sets the password of the account, in clear text unless
        /// <see cref="IsUserAccountPasswordEncrypted"/> is set.
        /// </summary>
        public string UserAccountPassword { get; set; }

        /// <summary>
        /// Gets or sets whether <see cref="UserAccountPassword"/> holds the encrypted form that
        /// the service descriptor stores.
        /// </summary>
        public bool IsUserAccountPasswordEncrypted { get; set; }

        /// <summary>
        /// Gets or sets the kind of account.
        /// </summary>
        public UserAccountType UserAccountType { get; set; }

        /// <summary>
        /// Gets or sets the SID last resolved from an account name, or null when none was.
        /// </summary>
        public string LastAssignedSid { get; set; }

        /// <summary>
        /// Gets or sets the account name that <see cref="LastAssignedSid"/> was resolved from.
        /// </summary>
        public string LastAssignedSidUserAccountName { get; set; }
    }
}
