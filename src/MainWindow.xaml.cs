using System.Diagnostics;
using System.Windows;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;

namespace NationalInstruments.Skyline.ServerConfigurator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: the component list, the detail pane and the status
    /// line, all bound to the <see cref="MainViewModel"/> set as the data context.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the folder of the generated report with the report selected, when the link of
        /// the report's message is clicked.
        /// </summary>
        private void OpenReportFolder(object sender, RoutedEventArgs e)
        {
            var path = ((sender as FrameworkContentElement)?.DataContext as TroubleshootingComponentViewModel)?.GeneratedReportPath;
            if (path != null)
            {
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
        }
    }
}
