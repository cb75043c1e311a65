using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    /// <summary>
    /// Interaction logic for DirectoryPath.xaml
    /// </summary>
    public partial class DirectoryPath : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryPath"/> class.
        /// </summary>
        public DirectoryPath()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Called when the user wants to browse for a new directory.
        /// </summary>
        /// <param name="sender">The object, which events came from.</param>
        /// <param name="e">The data for the <see cref="RoutedEventArgs"/>.</param>
        private void BrowseForPath(object sender, RoutedEventArgs e)
        {
            // Without an IDirectoryPathViewModel there is no title to show and nowhere to store
            // the result, so the button does nothing.
            var vm = this.DataContext as IDirectoryPathViewModel;
            if (vm == null)
            {
                return;
            }

            // The window is taken once so that the picker and any error box share the same owner
            // and stay modal over it.
            var mainWindow = Window.GetWindow(this);
            try
            {
                using (var dialog = new FolderBrowseDialog())
                {
                    dialog.Title = vm.BrowseTitle;
                    // The handler lets the view model check the chosen folder while the picker is
                    // still open, so the user can pick again instead of the dialog closing.
                    dialog.SelectingFolder += this.SelectingPath;

                    var windowInteropHelper = new WindowInteropHelper(mainWindow);
                    // ShowDialog returns false when the user cancels, and the stored path is then
                    // left unchanged.
                    if (dialog.ShowDialog(windowInteropHelper.Handle))
                    {
                        // BeginEdit and EndEdit wrap the assignment the same way the text box
                        // focus handlers wrap typing, so both input routes commit through one edit
                        // cycle.
                        vm.BeginEdit();
                        vm.Value = dialog.SelectedFolder;
                        vm.EndEdit();
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Failures from the shell picker come through as COMException, for example when
                // the picker class cannot be created, and are shown as a message instead of
                // escaping the click handler.
                string errorMessage = string.Format(LocalizedStrings.BrowseFolderError, ex.Message);
                MessageBox.Show(mainWindow, errorMessage, vm.BrowseTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Called when the folder is about to be selected, to show error messages about the folder selection validity.
        /// </summary>
        /// <param name="sender">The object, which events came from.</param>
        /// <param name="e">The data for the <see cref="SelectingFolderEventArgs"/>.</param>
        private void SelectingPath(object sender, SelectingFolderEventArgs e)
        {
            // Another handler may already have cancelled, and the user should not be asked about a
            // selection that is already rejected.
            if (e.Cancel)
            {
                return;
            }

            var vm = this.DataContext as IDirectoryPathViewModel;
            // A null view model or a null message means the folder passed, so OK is accepted with
            // no prompt.
            string errorMessage = vm?.ValidatePath(e.Folder);
            // A warning does not block the choice: OK keeps the folder and Cancel sends the user
            // back to the picker.
            if (errorMessage != null && MessageBox.Show(errorMessage, vm.BrowseTitle, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Called when the path TextBox got a keyboard focus.
        /// </summary>
        /// <param name="sender">The object, which events came from.</param>
        /// <param name="e">The data for the <see cref="KeyboardFocusChangedEventArgs "/>.</param>
        private void PathGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            (this.DataContext as IDirectoryPathViewModel)?.BeginEdit();
        }

        /// <summary>
        /// Called when the path TextBox lost a keyboard focus.
        /// </summary>
        /// <param name="sender">The object, which events came from.</param>
        /// <param name="e">The data for the <see cref="KeyboardFocusChangedEventArgs "/>.</param>
        private void PathLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            (this.DataContext as IDirectoryPathViewModel)?.EndEdit();
        }
    }
}
