using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.WindowsObjects;

namespace NationalInstruments.Skyline.ServerConfigurator.ViewModels
{
    /// <summary>
    /// This class contains all the necessary information to manage the
    /// Windows user account component of the System Link Server. 
    /// </summary>
    public sealed class UserAccountViewModel : ViewModel, IConfigurationDataProvider, IUserAccountViewModel
    {
        #region private members

        /// <summary>
        /// Saved account names that start with "*" hold a SID rather than a name. This prefix is
        /// the form a SID takes once the "*" has been removed.
        /// </summary>
        private const string SidPrefix = "S-";
        private const string SystemAccountSid = "S-1-5-18";
        /// <summary>
        /// The "*"-prefixed forms are what the service descriptor file holds. The unprefixed forms
        /// are what SetUserAccountSid receives.
        /// </summary>
        private const string SystemAccountSidWithPrefix = "*S-1-5-18";
        private const string LocalServiceAccountSid = "S-1-5-19";
        private const string LocalServiceAccountSidWithPrefix = "*S-1-5-19";
        private const string NetworkServiceAccountSid = "S-1-5-20";
        private const string NetworkServiceAccountSidWithPrefix = "*S-1-5-20";
        private readonly string _name;
        private readonly string _serviceDescriptorFilePath;
        private bool _editingPassword;
        private bool _isUserAccountMissing;
        private readonly Dictionary<string, string> _errors;
        /// <summary>
        /// This is null when no public key could be loaded. A specific account's password is then
        /// refused in the UI, and on save it is left unencrypted and not written.
        /// </summary>
        private readonly RSACryptoServiceProvider _rsa;
        private readonly UserAccountConfiguration _configuration;
        private readonly WindowsObjectFactory _windowsObjectFactory;
        private readonly ServiceDescriptorUtilities _serviceDescriptorUtilities;
        #endregion private members

        /// <summary>
        /// Initializes a new instance of the User Account ViewModel
        /// for the System Link Service.
        /// </summary>
        public UserAccountViewModel(string serviceName, string serviceDescriptorFileName)
        {
            _name = serviceName;
            // Each instance gets its own radio group name, so several services' account pickers on
            // one page do not uncheck each other's buttons.
            UserAccountTypeGroupName = serviceName + "UserAccountGroup";
            _errors = new Dictionary<string, string>();
            _configuration = new UserAccountConfiguration();
            _windowsObjectFactory = new WindowsObjectFactory();
            _serviceDescriptorFilePath = Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory,
                serviceDescriptorFileName);
            _isUserAccountMissing = false;
            EditUserAccountPasswordCommand = new RelayCommand(EditUserAccountPassword);
            // Only the public key is needed here, because this tool encrypts the password and
            // never decrypts it.
            _rsa = ServiceDescriptorUtilities.GetPublicKey();
            _serviceDescriptorUtilities = new ServiceDescriptorUtilities();
        }

        #region ViewModel Public Events

        /// <summary>
        /// This event is invoked when the password is cleared from the UI, this event is used to
        /// notify subscribers that the UI password needs to be cleared from their controls. This
        /// is most commonly used when the user has edited their account password. 
        /// </summary>
        public event EventHandler UserAccountPasswordCleared;

        #endregion ViewModel Public Events

        #region ViewModel Public Properties

        /// <summary>
        /// This command is used to enter a new password with a WPF Password Box.
        /// According to the WPF Documentation, Password Boxes are not bindable for obvious
        /// security reasons. In order to interact with the Password Box and avoid UI logic in
        /// the code, we use a WPF Command that fires on the PasswordChanged event of the 
        /// password box. 
        /// </summary>
        public ICommand EditUserAccountPasswordCommand { get; }

        /// <summary>
        /// This property indicates whether the user account password is being edited.
        /// </summary>
        public bool IsEditingUserAccountPassword
        {
            get { return _editingPassword; }
            private set
            {
                if (_editingPassword == value) return;
                _editingPassword = value;
                OnPropertyChanged("IsEditingUserAccountPassword");
            }
        }

        /// <summary>
        /// This property indicates whether the user account is missing or not.
        /// </summary>
        public bool IsUserAccountMissing
        {
            get { return _isUserAccountMissing; }
            private set
            {
                if (_isUserAccountMissing == value) return;
                _isUserAccountMissing = value;
                OnPropertyChanged("IsUserAccountMissing");
            }
        }

        /// <summary>
        /// Gets the name of the user account.
        /// </summary>
        public string UserAccountName
        {
            get { return _configuration.UserAccountName; }
            set
            {
                // A name is required only for a specific account. For the built-in accounts an
                // empty name is valid and any earlier error is cleared.
                if (_configuration.UserAccountType == UserAccountType.SpecificUserAccount && string.IsNullOrEmpty(value))
                {
                    SetValidationError(
                        string.Format(LocalizedStrings.FieldIsRequiredError,
                            LocalizedStrings.UserName), "UserAccountName");
                }
                else
                    SetValidationError(null, "UserAccountName");

                if (_configuration.UserAccountName != value)
                {
                    _configuration.UserAccountName = value;
                    // The SID is refreshed before the change notifications go out, so that
                    // IsUserAccountMissing is already current when listeners react.
                    AssignSidFromUserAccountName();
                    OnPropertyChanged("UserAccountName");
                    OnValueChanged();
                }
                else
                    OnPropertyChanged("UserAccountName");
            }
        }

        /// <summary>
        /// Gets or sets the clear text password for the user account.
        /// </summary>
        public string UserAccountPassword
        {
            get
            {
                // An encrypted password loaded from the file is never shown, and setting the
                // password cannot overwrite it until EditUserAccountPassword clears the flag.
                if (_configuration.IsUserAccountPasswordEncrypted)
                    return string.Empty;
                return _configuration.UserAccountPassword;
            }
            set
            {
                if (_configuration.IsUserAccountPasswordEncrypted)
                {
                    SetValidationError(null, "UserAccountPassword");
                    OnPropertyChanged("UserAccountPassword");
                    return;
                }

                // A non-empty password for a specific account needs the public key. Without the
                // key it could not be encrypted at save time, so it is rejected and not stored.
                if (_configuration.UserAccountType == UserAccountType.SpecificUserAccount && !string.IsNullOrEmpty(value) && _rsa == null)
                {
                    SetValidationError(LocalizedStrings.PublicKeyNotFound, "UserAccountPassword");
                    OnPropertyChanged("UserAccountPassword");
                    return;
                }

                SetValidationError(null, "UserAccountPassword");

                if (_configuration.UserAccountPassword != value)
                {
                    _configuration.UserAccountPassword = value;
                    OnPropertyChanged("UserAccountPassword");
                    OnValueChanged();
                }
                else
                    OnPropertyChanged("UserAccountPassword");
            }
        }

        /// <summary>
        /// Gets or sets the type of user account that is being used. The user account
        /// could be the built in local or network service or a specific user account.
        /// </summary>
        public UserAccountType UserAccountType
        {
            get { return _configuration.UserAccountType; }
            set
            {
                // Changes are ignored unless the type really differs. LoadConfigurationAsync
                // relies on this by resetting the type to NotSet first, so every load triggers the
                // side effects below.
                if (_configuration.UserAccountType == value) return;
                _configuration.UserAccountType = value;
                if (UserAccountType == UserAccountType.SpecificUserAccount)
                {
                    // The current values are assigned back to themselves only to rerun their
                    // setters' validation. The checks there depend on the type just stored.
                    UserAccountPassword = UserAccountPassword;
                    UserAccountName = UserAccountName;
                }
                else
                {
                    SetValidationError(null, "UserAccountName");
                    SetValidationError(null, "UserAccountPassword");
                }
                OnPropertyChanged("UserAccountType");
                OnValueChanged();
            }
        }

        /// <summary>
        /// Gets the name of the radio button group used for selecting built in or specific 
        /// user account for the System Link service.
        /// </summary>
        public string UserAccountTypeGroupName { get; }

        /// <summary>
        /// This event is invoked when error information is changed within the View Model.
        /// This event is required from the INotifyDataErrorInfo interface and is used to 
        /// interact with the WPF view when using data bound validation.
        /// </summary>
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// This property is required from the INotifyDataErrorInfo interface and is
        /// used to interact with the WPF view when using data bound validation.  
        /// </summary>
        public bool HasErrors => _errors.Count > 0;

        public event EventHandler ValueChanged;

        /// <summary>
        /// This property indicates whether the system link server is free of all 
        /// validation errors. When everything is fine, null will be returned.
        /// Otherwise, a string describing the error will be returned.
        /// </summary>
        public string ValidationError
        {
            get
            {
                if (_errors.Count == 0)
                {
                    return null;
                }
                // Only one error is reported. With both a name error and a password error present,
                // which one is shown follows the dictionary's enumeration order.
                return _errors.First().Value;
            }
        }

        #endregion ViewModel Public Properties

        #region ViewModel Public Methods

        /// <summary>
        /// This method is used to set the current user account as defined by its SID.
        /// </summary>
        /// <param name="sid">Sid of the user account</param>
        public void SetUserAccountSid(string sid)
        {
            // The well-known built-in SIDs carry no name or password, so those are cleared before
            // the type is switched.
            if (sid.Equals(SystemAccountSid, StringComparison.Ordinal))
            {
                _configuration.UserAccountName = null;
                _configuration.IsUserAccountPasswordEncrypted = false;
                _configuration.UserAccountPassword = null;
                UserAccountType = UserAccountType.System;
                return;
            }

            if (sid.Equals(LocalServiceAccountSid, StringComparison.Ordinal))
            {
                _configuration.UserAccountName = null;
                _configuration.IsUserAccountPasswordEncrypted = false;
                _configuration.UserAccountPassword = null;
                UserAccountType = UserAccountType.LocalService;
                return;
            }

            if (sid.Equals(NetworkServiceAccountSid, StringComparison.Ordinal))
            {
                _configuration.UserAccountName = null;
                _configuration.IsUserAccountPasswordEncrypted = false;
                _configuration.UserAccountPassword = null;
                UserAccountType = UserAccountType.NetworkService;
                return;
            }

            // Any other SID is given the "*" prefix and resolved to an account name the same way a
            // value read from the file would be.
            AssignUserAccountName("*" + sid);
        }

        /// <summary>
        /// This method is required from the INotifyDataErrorInfo interface and is used to 
        /// interact with the WPF view when using data bound validation.
        /// </summary>
        /// <param name="propertyName">Property Name to consider for getting data errors</param>
        /// <returns>A collection of error strings for the provided property</returns>
        public IEnumerable GetErrors(string propertyName)
        {
            // This returns an empty sequence when the property has no error, as
            // INotifyDataErrorInfo expects.
            if (HasErrors && _errors.TryGetValue(propertyName, out string error))
                yield return error;
        }

        /// <summary>
        /// Applies any changes to the UI.
        /// </summary>
        public void ApplyChanges()
        {
            // For built-in accounts the stored credentials are wiped and the password box is left
            // in editing mode. Switching back to a specific account then starts with an empty
            // password.
            if (_configuration.UserAccountType != UserAccountType.SpecificUserAccount)
            {
                _configuration.IsUserAccountPasswordEncrypted = false;
                UserAccountName = string.Empty;
                UserAccountPassword = string.Empty;
                OnUserAccountPasswordCleared();
                IsEditingUserAccountPassword = true;
            }
            else
                IsEditingUserAccountPassword = false;
        }

        /// <summary>
        /// Saves this view model's configuration to the backing store in the Task Pool.
        /// </summary>
        /// <remarks>
        /// This operation is asynchronous.
        /// </remarks>
        public async Task SaveConfigurationAsync(IRestartScheduler restartScheduler)
        {
            // Nothing is saved unless LoadConfigurationAsync has read the descriptor file first.
            if (_serviceDescriptorUtilities.IsFileLoaded)
            {
                string currentAccountName = null;
                string currentAccountPassword = null;
                string newAccountName = null;
                string newAccountPassword = null;

                //get current account credentials
                _serviceDescriptorUtilities.GetUserAccountCredentials(out currentAccountName, out currentAccountPassword);

                //get new account credentials
                switch (_configuration.UserAccountType)
                {
                    case UserAccountType.System:
                        //no account credentials
                        break;

                    case UserAccountType.LocalService:
                        //account name only
                        newAccountName = LocalServiceAccountSidWithPrefix;
                        break;

                    case UserAccountType.NetworkService:
                        //account name only
                        newAccountName = NetworkServiceAccountSidWithPrefix;
                        break;

                    case UserAccountType.SpecificUserAccount:
                        // The SID is resolved again right before saving, because an account may
                        // have been created or removed since the name was typed.
                        AssignSidFromUserAccountName();

                        //we will save a sid if one is cached, otherwise save the user account name
                        if (_configuration.LastAssignedSid != null)
                        {
                            // A resolved SID is saved with a "*" prefix so it survives renaming
                            // the account. An unresolved name is saved as typed.
                            newAccountName = "*" + _configuration.LastAssignedSid;
                        }
                        else
                        {
                            newAccountName = _configuration.UserAccountName;
                        }

                        //account name and password
                        if (_configuration.IsUserAccountPasswordEncrypted)
                        {
                            //already encrypted, no reason to encrypt it again
                            newAccountPassword = _configuration.UserAccountPassword;
                        }
                        else if (_rsa != null && !string.IsNullOrEmpty(_configuration.UserAccountPassword))
                        {
                            //encrypt password
                            newAccountPassword = CryptoUtilities.EncryptString(
                                _configuration.UserAccountPassword,
                                _rsa);
                        }
                        // If a password is not already encrypted and either it is empty or no key
                        // is present, newAccountPassword stays null and the password is removed
                        // from the file.
                        break;

                    //no default case specified because all possible enum values are handled and default is unreachable
                }

                /*
                * possible combinations for servicename and password (eliminated (a,a) because it
                * represents no change to anything)
                *
                * name  password
                * null  null
                * null  str
                *  a     b
                *  a    null
                *  a    str
                * null   a
                *  a     a
                * str   null
                * str   b
                *
                * properties to ignore
                * str    a
                *  b    str
                *  b     b
                *
                * for null case...
                * (servicename is null) && (newAccountName is not null) -> different
                * (serviceName is not null) && (newAccountName is null) -> different
                * (serviceName is null) && (newAccountName is null) -> no change
                *
                * for password case...
                * (accountPassword is null) && (newAccount is not null) -> different
                * (accountPassword is not null) && (newAccountPassword is null) -> different
                * (accountPassword is null) && (newAccountPassword is null) -> no change
                *
                * service account name will try to change if: all three 'different' cases apply (currently set)
        *                         and the two values are different
                * password account name will try to change if: all three 'different' cases apply (currently set)
        *                         and the two values are different
                *
                * ^ note we need to do a string comparison because password and accountName could be different objects
                */

                //check servicename change
                bool changeName = (!string.IsNullOrEmpty(currentAccountName) || !string.IsNullOrEmpty(newAccountName)) &&
                                  !string.Equals(currentAccountName, newAccountName, StringComparison.Ordinal);

                //check password change
                bool changePassword = (!string.IsNullOrEmpty(currentAccountPassword) ||
                                       !string.IsNullOrEmpty(newAccountPassword)) &&
                                      !string.Equals(currentAccountPassword, newAccountPassword, StringComparison.Ordinal);

                //update/save file only if necessary
                if (changeName || changePassword)
                {
                    //update service name and password model within c# object
                    _serviceDescriptorUtilities.SetUserAccountCredentials(newAccountName, newAccountPassword);

                    //write file
                    await _serviceDescriptorUtilities.WriteServiceDescriptorFileAsync(_serviceDescriptorFilePath);

                    //schedule a restart of the service
                    restartScheduler.ScheduleSkylineServiceRestart(_name);
                }
            }
        }

        /// <summary>
        /// Loads this view model's configuration from the backing store in the Task Pool.
        /// </summary>
        /// <remarks>
        /// This operation is asynchronous.
        /// </remarks>
        public async Task LoadConfigurationAsync(CancellationToken token)
        {
            //load file for given service descriptor path parameter
            await _serviceDescriptorUtilities.ReadServiceDescriptorFileAsync(_serviceDescriptorFilePath);

            //Refresh local variables
            string accountName = null;
            string accountPassword = null;
            _serviceDescriptorUtilities.GetUserAccountCredentials(out accountName, out accountPassword);

            // The type is reset to NotSet so that the UserAccountType assignments below always
            // count as a change and run their setter logic.
            _configuration.UserAccountType = UserAccountType.NotSet;
            _configuration.UserAccountName = null;
            _configuration.IsUserAccountPasswordEncrypted = false;
            _configuration.UserAccountPassword = null;
            IsUserAccountMissing = false;

            if (string.IsNullOrEmpty(accountName) || accountName.Equals(SystemAccountSidWithPrefix, StringComparison.Ordinal))
            {
                UserAccountType = UserAccountType.System;
            }
            else if (accountName.Equals(LocalServiceAccountSidWithPrefix, StringComparison.Ordinal))
            {
                UserAccountType = UserAccountType.LocalService;
            }
            else if (accountName.Equals(NetworkServiceAccountSidWithPrefix, StringComparison.Ordinal))
            {
                UserAccountType = UserAccountType.NetworkService;
            }
            else
            {
                AssignUserAccountName(accountName);
                // Any non-empty password in the file is treated as ciphertext, because
                // SaveConfigurationAsync writes only encrypted or already-encrypted values.
                _configuration.IsUserAccountPasswordEncrypted = !string.IsNullOrEmpty(accountPassword);

                //Save the encrypted password into the _configuration structure if it is encrypted, to preserve encryption in the model.
                if (_configuration.IsUserAccountPasswordEncrypted)
                {
                    _configuration.UserAccountPassword = accountPassword;
                }

                //Set the password through the view-model to trigger password overwrite for re-use.
                UserAccountPassword = accountPassword;

                //Finally, set the user account type, which will trigger the model change to be overridden in _configuration, so overwrite is necessary.
                UserAccountType = UserAccountType.SpecificUserAccount;
            }

            // Built-in accounts and specific accounts without a stored password both start in
            // editing mode. Only a specific account with a saved password shows the "edit" state.
            IsEditingUserAccountPassword = UserAccountType != UserAccountType.SpecificUserAccount || string.IsNullOrEmpty(accountPassword);

            if (_editingPassword)
            {
                OnUserAccountPasswordCleared();
            }
        }
        #endregion ViewModel Public Methods

        #region ViewModel Non-Public Methods

        /// <summary>
        /// Sets a data validation error.  This will make sure that the HasErrors property is implemented
        /// correctly and that the ErrorsChanged event is fired.
        /// </summary>
        /// <param name="error">The error string to display to the user.</param>
        /// <param name="propertyName">The name of the property to display errors on.</param>
        private void SetValidationError(string error, string propertyName)
        {
            if (_errors.TryGetValue(propertyName, out string existingError))
            {
                // If the error is unchanged, ErrorsChanged is not raised, which avoids repeated
                // re-validation in the view.
                if (existingError == error) return;
                if (error == null)
                {
                    _errors.Remove(propertyName);
                }
                else
                {
                    _errors[propertyName] = error;
                }
                OnErrorsChanged(propertyName);
            }
            else if (error != null)
            {
                _errors[propertyName] = error;
                OnErrorsChanged(propertyName);
            }
        }

        /// <summary>
        /// Fires the ErrorsChanged event.
        /// </summary>
        /// <param name="propertyName">The name of the property whose errors have changed.</param>
        private void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Fires the ValueChanged event.
        /// </summary>
        private void OnValueChanged()
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called from the attached command to edit the specific account password.
        /// </summary>
        private void EditUserAccountPassword()
        {
            IsEditingUserAccountPassword = true;
            // The flag is cleared before the password is assigned. Otherwise the setter would
            // ignore the empty value and keep the old ciphertext.
            _configuration.IsUserAccountPasswordEncrypted = false;
            UserAccountPassword = string.Empty;
            OnUserAccountPasswordCleared();
        }

        /// <summary>
        /// Invoke the handlers for the user account password cleared event.
        /// </summary>
        private void OnUserAccountPasswordCleared()
        {
            UserAccountPasswordCleared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Converts the given SID into user account name.
        /// </summary>
        /// <param name="userNameOrSid">The user name or SID</param>
        private void AssignUserAccountName(string userNameOrSid)
        {
            if (!string.IsNullOrEmpty(userNameOrSid) && userNameOrSid[0] == '*')
            {
                try
                {
                    var sid = userNameOrSid.Substring(1);
                    var windowsObject = _windowsObjectFactory.GetObjectFromSid(sid);

                    // When a SID cannot be resolved, the "*"-prefixed text is kept as the name. On
                    // save it is then written back unchanged.
                    if (windowsObject.ObjectType == WindowsObjectType.Unknown || string.IsNullOrEmpty(windowsObject.Name))
                    {
                        // couldn't find a SID -> name translation, so just save the SID as-is.
                        _configuration.LastAssignedSid = null;
                        _configuration.LastAssignedSidUserAccountName = null;
                        UserAccountName = userNameOrSid;
                        return;
                    }

                    string newName;
                    if (windowsObject.ObjectType == WindowsObjectType.AccessToken)
                    {
                        // if it's an Access Token, we want to include the Domain ("<domain>\<user>")
                        newName = windowsObject.Domain + "\\" + windowsObject.Name;
                    }
                    else
                    {
                        newName = windowsObject.Name;
                    }

                    _configuration.LastAssignedSid = sid;
                    _configuration.LastAssignedSidUserAccountName = newName;
                    UserAccountName = newName;
                }
                catch (ArgumentException)
                {
                    // whoops, the thing after the "*" wasn't a valid SID
                    // fallback to the behavior below

                    _configuration.LastAssignedSid = null;
                    _configuration.LastAssignedSidUserAccountName = null;
                    UserAccountName = userNameOrSid;
                }
            }
            else // if NOT starting with "*"
            {
                _configuration.LastAssignedSid = null;
                _configuration.LastAssignedSidUserAccountName = null;
                UserAccountName = userNameOrSid;
            }
        }

        /// <summary>
        /// Obtains the SID of the provided user account name.
        /// </summary>
        private void AssignSidFromUserAccountName()
        {
            if (string.IsNullOrEmpty(_configuration.UserAccountName))
            {
                _configuration.LastAssignedSidUserAccountName = null;
                _configuration.LastAssignedSid = null;
                IsUserAccountMissing = false;
                return;
            }

            // The cache key is the exact name that was last resolved, so retyping the same name
            // skips the account lookup.
            if (_configuration.UserAccountName.Equals(_configuration.LastAssignedSidUserAccountName))
            {
                IsUserAccountMissing = false;
                return; // cache "key" hit, nothing to do now.
            }

            var windowsObject = _windowsObjectFactory.GetObjectFromName(_configuration.UserAccountName);

            if (windowsObject == null || windowsObject.ObjectType == WindowsObjectType.Unknown || string.IsNullOrEmpty(windowsObject.Name))
            {
                // couldn't find a name -> SID translation, so just save the name.
                _configuration.LastAssignedSidUserAccountName = null;
                _configuration.LastAssignedSid = null;
                // A name with no matching account is still kept and saved as typed. The flag only
                // lets the UI warn about it.
                IsUserAccountMissing = true;
                return;
            }

            _configuration.LastAssignedSidUserAccountName = _configuration.UserAccountName;
            _configuration.LastAssignedSid = windowsObject.Sid;
            IsUserAccountMissing = false;
        }
        #endregion ViewModel Non-Public Methods
    }
}
