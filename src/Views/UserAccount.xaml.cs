using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    /// <summary>
    /// Interaction logic for UserAccount.xaml
    /// </summary>
    public partial class UserAccount : UserControl
    {
        public UserAccount()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Unhooks the previous view model before hooking the new one, so a replaced view model no
        /// longer clears this box and is not kept alive by the handler.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldValue = e.OldValue as IUserAccountViewModel;
            var newValue = e.NewValue as IUserAccountViewModel;
            if (oldValue != null)
            {
                oldValue.UserAccountPasswordCleared -= OnUserAccountPasswordCleared;
            }

            if (newValue != null)
            {
                newValue.UserAccountPasswordCleared += OnUserAccountPasswordCleared;
            }
        }

        /// <summary>
        /// The password box is not bound to the view model, so clearing it has to be pushed here
        /// through this event.
        /// </summary>
        private void OnUserAccountPasswordCleared(object sender, EventArgs e)
        {
            _userAccountPasswordBox.Clear();
        }

        /// <summary>
        /// The password box cannot be bound, so what is typed is passed on here.
        /// </summary>
        private void OnUserAccountPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is IUserAccountViewModel vm)
            {
                vm.UserAccountPassword = _userAccountPasswordBox.Password;
            }
        }

        /// <summary>
        /// Stores the account type that the checked radio button stands for in its Tag.
        /// </summary>
        private void OnUserAccountTypeChecked(object sender, RoutedEventArgs e)
        {
            if (DataContext is IUserAccountViewModel vm && ((FrameworkElement)sender).Tag is UserAccountType type)
            {
                vm.UserAccountType = type;
            }
        }

        private void OnShowUserAccountPassword(object sender, RoutedEventArgs e)
        {
            // the control is being disabled by the click and applied changes, so we have to focus it later
            Dispatcher.BeginInvoke((Func<bool>)_userAccountPasswordBox.Focus, System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Does nothing when the data context is not an IUserAccountViewModel. Only the first
        /// picked account is passed on, and a cancelled picker changes nothing.
        /// </summary>
        private void BrowseForUserAccount(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as IUserAccountViewModel;
            if (vm == null)
            {
                return;
            }

            var multiSelect = false;
            PickedObject[] pickedObjects;

            // grab the parent window now in case it gets removed
            // via capturing the variable we can use it in the catch block even if this is an error
            var window = Window.GetWindow(this);
            try
            {
                // The picker is disposed on every path, including when ShowDialog throws.
                using (var picker = new ObjectPickerDialog())
                {
                    picker.SetModes(multiSelect,
                                    new ObjectPickerMode(ObjectPickerItems.Users | ObjectPickerItems.Builtin
                                                         | ObjectPickerItems.ServiceAccounts, ObjectPickerScopes.EntireDirectory),
                                    new ObjectPickerMode(ObjectPickerItems.Users, ObjectPickerScopes.ExternalDomain),
                                    new ObjectPickerMode(ObjectPickerItems.Users | ObjectPickerItems.Builtin | ObjectPickerItems.ServiceAccounts, ObjectPickerScopes.Local)
                        );

                    // The native picker needs a Win32 owner handle, so the WPF window is wrapped
                    // here; if GetWindow returned null, the handle is zero and the dialog has no
                    // owner.
                    var windowInteropHelper = new System.Windows.Interop.WindowInteropHelper(window);
                    if (picker.ShowDialog(windowInteropHelper.Handle, out pickedObjects))
                    {
                        var selectedAccounts = pickedObjects.Select(o => o.Sid).ToArray();

                        // we force multiselect to false so an exception isn't needed
                        // however since this loads into a text box, we only want to load the first result anyway
                        if (selectedAccounts.Count() > 0)
                        {
                            var firstAccount = selectedAccounts.First();
                            vm.SetUserAccountSid(firstAccount);
                        }
                    }
                }
            }
            catch (COMException comException)
            {
                // Only COM failures from the picker are reported here, owned by the window
                // captured before the dialog opened; any other exception propagates.
                MessageBox.Show(window, string.Format(LocalizedStrings.BrowseUserAccountError, comException.Message), LocalizedStrings.Browse, MessageBoxButton.OK,
                                MessageBoxImage.Hand);
            }
        }
    }
}
