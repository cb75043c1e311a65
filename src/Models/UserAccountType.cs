namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    /// <summary>
    /// The kinds of Windows account a service can run as.
    /// </summary>
    public enum UserAccountType
    {
        /// <summary>
        /// No account type has been chosen yet.
        /// </summary>
        NotSet,

        /// <summary>
        /// The local system account.
        /// </summary>
        System,

        /// <summary>
        /// The built-in local service account.
        /// </summary>
        LocalService,

        /// <summary>
        /// The built-in network service account.
        /// </summary>
        NetworkService,

        /// <summary>
        /// A specific account with a name and a password.
        /// </summary>
        SpecificUserAccount
    }
}
