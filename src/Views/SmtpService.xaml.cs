/*
 * Code-behind for an SMTP settings view that keeps a PasswordBox in step with its view model by
 * hand. Typed text is copied to the view model's Password, and the view model's PasswordCleared
 * event empties the box. The subscription follows DataContext changes, so only the current view
 * model is listened to.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    public partial class SmtpService : UserControl
    {
        public SmtpService()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Unsubscribes the old view model before subscribing the new one, so a replaced view model
        /// can no longer clear this box.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is ISmtpSkylineServiceComponentViewModel oldValue)
            {
                oldValue.PasswordCleared -= OnPasswordCleared;
            }

            if (e.NewValue is ISmtpSkylineServiceComponentViewModel newValue)
            {
                newValue.PasswordCleared += OnPasswordCleared;
            }
        }

        private void OnPasswordCleared(object sender, EventArgs e)
        {
            _smtpPasswordBox.Clear();
        }

        /// <summary>
        /// The password box cannot be bound, so what is typed is passed on here.
        /// </summary>
        private void OnSmtpPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is ISmtpSkylineServiceComponentViewModel vm)
            {
                vm.Password = _smtpPasswordBox.Password;
            }
        }

        /// <summary>
        /// Queues Focus on the dispatcher at Input priority instead of calling it directly, so it
        /// runs after the current event finishes. The cast to Func&lt;bool&gt; turns the
        /// bool-returning method group into a delegate for BeginInvoke.
        /// </summary>
        private void OnShowSmtpPassword(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke((Func<bool>)_smtpPasswordBox.Focus, System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
