/*
 * Gives view models a way to show an error box and the save prompt for a support report. The save
 * prompt is owned by the main window passed in at construction.
 */
using System.Windows;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Properties;
using NationalInstruments.Skyline.ServerConfigurator.Utility;

namespace NationalInstruments.Skyline.ServerConfigurator.Views
{
    internal sealed class ViewServices : IViewServices
    {
        public ViewServices(Window mainWindow)
        {
            Troubleshooting = new TroubleshootingServices(mainWindow);
        }

        public ITroubleshootingView Troubleshooting { get; }

        public void ShowError(string title, string message)
        {
            // No owner window is passed, unlike the save dialog below.
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private sealed class TroubleshootingServices : ITroubleshootingView
        {
            private readonly Window _mainWindow;

            public TroubleshootingServices(Window mainWindow)
            {
                _mainWindow = mainWindow;
            }

            public string ShowGenerateReportPrompt()
            {
                // Suggests SystemLink_support.zip and limits the list to zip files.
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    DefaultExt = ".zip",
                    FileName = "SystemLink_support.zip",
                    Filter = $"{LocalizedStrings.ZipFileFilter}|*.zip",
                    Title = LocalizedStrings.GenerateTechSupportTitle
                };
                var result = saveDialog.ShowDialog(_mainWindow);
                // ShowDialog returns a nullable bool; anything but true, such as a cancel, yields
                // null instead of a file name.
                return result == true ? saveDialog.FileName : null;
            }
        }
    }
}
