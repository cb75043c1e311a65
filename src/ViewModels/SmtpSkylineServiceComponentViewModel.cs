using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using System.Net.Mail;
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// Provides a mechanism for handling SMTP-related service component
    /// configuration in the application.
    /// </summary>
    public sealed class SmtpSkylineServiceComponentViewModel : ConfigurableSkylineServiceComponentViewModel, ISmtpSkylineServiceComponentViewModel
    {
        #region Constants
        /// <summary>
        /// 465 is the conventional implicit-TLS (SMTPS) port; entering it only raises a warning and
        /// is still accepted as the configured port.
        /// </summary>
        private const int SmtpsPort = 465;
        #endregion

        #region Fields
        private bool _editingPassword;
        /// <summary>
        /// Kept separately from the MailAddress in the configuration so that text which fails to
        /// parse stays visible and editable in the UI.
        /// </summary>
        private string _fromAddressString;
        /// <summary>
        /// Raw text of the port field; the parsed value reaches the configuration only when it is a
        /// valid nonzero ushort.
        /// </summary>
        private string _portString;
        private bool _showSmtpsWarning;
        private string _timeoutString;
        
        private readonly SkylineServiceConfigurationManager _configManager;
        private readonly SmtpConfiguration _configuration;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="SmtpSkylineServiceComponentViewModel"/> class.
        /// </summary>
        /// <param name="service">
        /// The Skyline service that the component is used to configure.
        /// </param>
        /// <param name="connection">
        /// The connection to the Skyline service's message bus.
        /// </param>
        /// <param name="notifier">
        /// An object capable of notifying the user of the status of
        /// application updates and asks for confirmation of actions.
        /// </param>
        public SmtpSkylineServiceComponentViewModel(SkylineService service, MessageBusConnection connection,
            IApplicationNotifier notifier)
            : base(service, notifier)
        {
            // Configuration is read from and written to the service over the message bus under the
            // "Smtp" section for this component's name.
            _configManager = new SkylineServiceConfigurationManager(Name, "Smtp", connection);
            _configuration = new SmtpConfiguration();

            EditSmtpPasswordCommand = new RelayCommand(EditSmtpPassword);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the command triggered when the authentication password
        /// should be edited by the user.
        /// </summary>
        public ICommand EditSmtpPasswordCommand { get; }

        /// <summary>
        /// Gets a string representation of the email address from which all
        /// emails will be sent.
        /// </summary>
        public string FromAddress
        {
            get { return _fromAddressString; }
            set
            {
                // Null, as loaded for a missing key, is always checked, so it is reported as required.
                if (_fromAddressString != value || value == null)
                {
                    _fromAddressString = value;
                    // Raised before validation, so even invalid text marks the configuration as
                    // changed.
                    OnConfigurationPropertyChanged(nameof(FromAddress));

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        SetPropertyValidation(
                            string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.FromAddress),
                            nameof(FromAddress));
                        return;
                    }

                    // MailAddress throws FormatException for malformed addresses; on failure the
                    // configuration keeps the last address that parsed.
                    try
                    {
                        _configuration.FromAddress = new MailAddress(value);
                    }
                    catch (FormatException)
                    {
                        SetPropertyValidation(LocalizedStrings.InvalidEmailError, nameof(FromAddress));
                        return;
                    }

                    ClearPropertyValidation(nameof(FromAddress));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the component has configurable
        /// settings beyond simply enabling or disabling it.
        /// </summary>
        public override bool HasDetails
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the IP or network name of the remote SMTP server.
        /// </summary>
        public string Host
        {
            get { return _configuration.Host; }
            set
            {
                // The host is stored unvalidated; an empty or whitespace value is kept and only
                // flagged as a validation error. Null, as loaded for a missing key, is always checked.
                if (_configuration.Host != value || value == null)
                {
                    _configuration.Host = value;
                    OnConfigurationPropertyChanged(nameof(Host));

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        SetPropertyValidation(
                            string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.Host),
                            nameof(Host));
                    }
                    else
                    {
                        ClearPropertyValidation(nameof(Host));
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the authentication password is
        /// currently being edited in the UI.
        /// </summary>
        public bool IsEditingSmtpPassword
        {
            get { return _editingPassword; }
            private set
            {
                if (_editingPassword != value)
                {
                    _editingPassword = value;
                    OnPropertyChanged(nameof(IsEditingSmtpPassword));
                }
            }
        }

        /// <summary>
        /// Gets the password to use when authenticating with the SMTP
        /// server.
        /// </summary>
        /// <remarks>
        /// This property is not used when server authentication is not
        /// enabled, and will always be <see langword="null"/> in such
        /// a case.
        /// </remarks>
        public string Password
        {
            get { return _configuration.Password; }
            set
            {
                // Validation runs on every set, even when the value is unchanged, so that
                // assigning the property to itself refreshes the error state.
                if (_configuration.RequireAuthentication && string.IsNullOrEmpty(value))
                {
                    SetPropertyValidation(string.Format(
                        LocalizedStrings.FieldIsRequiredError,
                        LocalizedStrings.Password),
                        nameof(Password));
                }
                else
                {
                    ClearPropertyValidation(nameof(Password));
                }

                if (_configuration.Password != value)
                {
                    _configuration.Password = value;
                    OnConfigurationPropertyChanged(nameof(Password));
                }
            }
        }

        /// <summary>
        /// Gets a string representation of the remote TCP port on which the
        /// SMTP server is listening.
        /// </summary>
        public string Port
        {
            get { return _portString; }
            set
            {
                // Validation runs even when the text is unchanged, so that reloading the same
                // value re-checks it.
                if (_portString != value)
                {
                    _portString = value;
                    OnConfigurationPropertyChanged(nameof(Port));
                }

                if (string.IsNullOrWhiteSpace(value))
                {
                    SetPropertyValidation(
                        string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.Port),
                        nameof(Port));
                }
                else if (!ushort.TryParse(value,
                        NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
                        CultureInfo.CurrentUICulture, out ushort port) || port == 0)
                {
                    SetPropertyValidation(LocalizedStrings.InvalidPortError, nameof(Port));
                }
                else
                {
                    _configuration.Port = port;
                    // The warning is updated only for a valid port; after invalid input it keeps
                    // its last state.
                    ShowSmtpsPortWarning = port == SmtpsPort;
                    ClearPropertyValidation(nameof(Port));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether authentication with the SMTP server
        /// is required.
        /// </summary>
        public bool RequireAuthentication
        {
            get { return _configuration.RequireAuthentication; }
            set
            {
                if (_configuration.RequireAuthentication != value)
                {
                    _configuration.RequireAuthentication = value;
                    OnConfigurationPropertyChanged(nameof(RequireAuthentication));

                    // Self-assignment re-runs the setters' required-field checks now that
                    // authentication makes those fields mandatory.
                    if (value)
                    {
                        // Fill in any missing validation warnings.
                        Password = Password;
                        UserName = UserName;
                    }
                    else
                    {
                        // Clear any validation warnings now that they're not
                        // visible in the UI.
                        ClearPropertyValidation(nameof(Password));
                        ClearPropertyValidation(nameof(UserName));
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether a warning should be shown that
        /// indicates the specified port is used for SMTPS, rather than SMTP.
        /// </summary>
        public bool ShowSmtpsPortWarning
        {
            get { return _showSmtpsWarning; }
            private set
            {
                if (_showSmtpsWarning != value)
                {
                    _showSmtpsWarning = value;
                    OnPropertyChanged(nameof(ShowSmtpsPortWarning));
                }
            }
        }

        /// <summary>
        /// Gets a string representation of how long to wait for SMTP
        /// operations to complete before considering them as a failure.
        /// </summary>
        public string Timeout
        {
            get { return _timeoutString; }
            set
            {
                if (_timeoutString != value)
                {
                    _timeoutString = value;
                    OnConfigurationPropertyChanged(nameof(Timeout));
                }

                if (string.IsNullOrWhiteSpace(value))
                {
                    SetPropertyValidation(
                        string.Format(LocalizedStrings.FieldIsRequiredError, LocalizedStrings.TimeoutInSeconds),
                        nameof(Timeout));
                }
                else if (!int.TryParse(value,
                        NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
                        CultureInfo.CurrentUICulture, out int timeout) || timeout <= 0)
                {
                    SetPropertyValidation(LocalizedStrings.InvalidPositiveIntegerError, nameof(Timeout));
                }
                else
                {
                    _configuration.Timeout = timeout;
                    ClearPropertyValidation(nameof(Timeout));
                }
            }
        }

        /// <summary>
        /// Gets the user name to send to the SMTP server when authenticating.
        /// </summary>
        /// <remarks>
        /// This property is not used when server authentication is not
        /// enabled, and will always be <see langword="null"/> in such
        /// a case.
        /// </remarks>
        public string UserName
        {
            get { return _configuration.UserName; }
            set
            {
                if (_configuration.RequireAuthentication && string.IsNullOrEmpty(value))
                {
                    SetPropertyValidation(string.Format(
                        LocalizedStrings.FieldIsRequiredError,
                        LocalizedStrings.UserName),
                        nameof(UserName));
                }
                else
                {
                    ClearPropertyValidation(nameof(UserName));
                }

                if (_configuration.UserName != value)
                {
                    _configuration.UserName = value;
                    OnConfigurationPropertyChanged(nameof(UserName));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether a secure SSL session is required
        /// for communication to the SMTP server.
        /// </summary>
        public bool UseSsl
        {
            get { return _configuration.UseSsl; }
            set
            {
                if (_configuration.UseSsl != value)
                {
                    _configuration.UseSsl = value;
                    OnConfigurationPropertyChanged(nameof(UseSsl));
                }
            }
        }

        /// <summary>
        /// Gets the human-readable description of what specific error occurs
        /// when a component has an invalid configuration.
        /// </summary>
        protected override string InvalidConfigurationIssueDescription
        {
            get { return LocalizedStrings.SmtpConfigurationInvalidDetectedError; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Applies any changes made to this object's configurable properties
        /// upon reconfiguring or reenabling its service.
        /// </summary>
        /// <param name="restartScheduler">
        /// An object capable of scheduling a restart of any services modified
        /// by this operation, or <see langword="null"/> if no changes
        /// requiring a service restart are present.
        /// </param>
        public override Task ApplyChangesAsync(IRestartScheduler restartScheduler)
        {
            // Without authentication, the credentials are blanked before saving, and the password
            // box is left in edit mode so the cleared value shows as empty.
            if (!_configuration.RequireAuthentication)
            {
                UserName = string.Empty;
                Password = string.Empty;
                OnPasswordCleared();
                IsEditingSmtpPassword = true;
            }
            else
            {
                // With authentication on, the stored password is shown as set and is not edited
                // until the user asks for it.
                IsEditingSmtpPassword = false;
            }

            return base.ApplyChangesAsync(restartScheduler);
        }

        /// <summary>
        /// Creates a string that is used in the UI to alert users of an
        /// invalid configuration. The string includes information about what
        /// is wrong with the current configuration.
        /// </summary>
        /// <param name="error">
        /// The description of what is wrong with the current configuration.
        /// </param>
        protected override string GenerateValidationIssueDescription(string error)
        {
            return string.Format(LocalizedStrings.SmtpConfigurationInvalidError, error);
        }

        /// <summary>
        /// Loads service-specific configuration data from the service process.
        /// </summary>
        /// <param name="token">
        /// The token to monitor to determine if the load has been canceled.
        /// </param>
        protected override async Task LoadConfigurationAsync(System.Threading.CancellationToken token)
        {
            // Missing keys leave value null, and the setters below then report the corresponding
            // fields as required.
            var config = await _configManager.LoadConfigurationAsync(token);

            config.TryGetValue("Host", out string value);
            Host = value;

            config.TryGetValue("Port", out value);
            Port = value;

            config.TryGetValue("UseSSL", out value);
            // An absent or unparsable flag falls back to ParseBoolOrDefault's default.
            UseSsl = value.ParseBoolOrDefault();

            config.TryGetValue("RequireAuthentication", out value);
            // RequireAuthentication must be set before UserName and Password because their
            // validation depends on it.
            RequireAuthentication = value.ParseBoolOrDefault();

            config.TryGetValue("UserName", out value);
            UserName = value;

            config.TryGetValue("Password", out value);
            Password = value;

            // When authentication is off there is no stored password to show, so the UI starts in
            // edit mode and clears its password box.
            IsEditingSmtpPassword = !RequireAuthentication;
            if (_editingPassword)
            {
                OnPasswordCleared();
            }

            config.TryGetValue("TimeoutSeconds", out value);
            Timeout = value;

            config.TryGetValue("FromAddress", out value);
            FromAddress = value;
        }

        /// <summary>
        /// Saves service-specific configuration data to the service process.
        /// </summary>
        /// <param name="restartScheduler">
        /// An object capable of scheduling a service restart as needed. This
        /// value may be <see langword="null"/> if a restart is not required
        /// for the settings to be applied.
        /// </param>
        protected override Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            var config = _configManager.Configuration;
            config["Host"] = _configuration.Host;
            // Numbers are written with the invariant culture while user input is parsed with the
            // UI culture, so the stored form does not depend on the locale.
            config["Port"] = _configuration.Port.ToString(CultureInfo.InvariantCulture);
            config["UseSSL"] = _configuration.UseSsl ? "true" : "false";
            config["RequireAuthentication"] = _configuration.RequireAuthentication ? "true" : "false";
            config["UserName"] = _configuration.UserName;
            config["Password"] = _configuration.Password;
            config["TimeoutSeconds"] = _configuration.Timeout.ToString(CultureInfo.InvariantCulture);
            // Throws if no from-address has ever parsed successfully, because the configuration's
            // FromAddress would then be null.
            config["FromAddress"] = _configuration.FromAddress.ToString();
            // Saving from here always turns test mode off in the service configuration.
            config["TestMode"] = "false";

            return _configManager.SaveConfigurationAsync(restartScheduler);
        }

        /// <summary>
        /// Blanks the stored password and tells the view to clear its password box, so a new
        /// password must be entered instead of the old one being revealed.
        /// </summary>
        private void EditSmtpPassword()
        {
            IsEditingSmtpPassword = true;
            Password = string.Empty;
            OnPasswordCleared();
        }

        /// <summary>
        /// Raises the <see cref="PasswordCleared"/> event.
        /// </summary>
        private void OnPasswordCleared()
        {
            PasswordCleared?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Events
        /// <summary>
        /// Occurs when the SMTP authentication password is reset to a blank
        /// value, either because it was not fetched or it was considered
        /// "dirty" and destroyed by the UI.
        /// </summary>
        public event EventHandler PasswordCleared;
        #endregion
    }
}
