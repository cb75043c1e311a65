/*
 * Runs a single-instance WPF app: a second launch signals a named event and exits, while the first
 * instance waits on that event from the thread pool and brings its main window forward. Main
 * builds the App with a plugin flag taken from "--ff-plugins" and runs it. OnStartup shows the
 * main window modally with a view model that is disposed when the window closes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using NationalInstruments.Skyline.ServerConfigurator.ViewModels;
using NationalInstruments.Skyline.ServerConfigurator.Views;

namespace NationalInstruments.Skyline.ServerConfigurator
{
    public static class Program
    {
        const string EventWaitHandleId = @"Local\ni_systemlink_server_config_instance_opened";

        [STAThread]
        public static void Main(string[] args)
        {
            var registeredWaitHandle = TryCreateNewInstance();
            var app = new App(args.Contains("--ff-plugins"));
            app.InitializeComponent();
            app.Run();
            registeredWaitHandle.Unregister(null);
        }

        static RegisteredWaitHandle TryCreateNewInstance()
        {
            var created = false;

            // The event starts unsignaled, and created is false when another process in this
            // session already made it.
            var ewh = new EventWaitHandle(
                false,
                EventResetMode.AutoReset,
                EventWaitHandleId,
                out created);

            if (!created)
            {
                ewh.Set();
                ewh.Dispose();
                // Exits before any window exists, after the running instance has been signaled.
                Environment.Exit(0);
            }

            // The wait never times out and is not one-shot, so every later launch runs the
            // callback.
            return ThreadPool.RegisterWaitForSingleObject(ewh, (state, timeout) =>
            {
                App.FocusApplication();
            }, null, Timeout.Infinite, false);
        }
    }

    public partial class App
    {
        readonly bool _enablePlugins;

        public App(bool enablePlugins)
        {
            _enablePlugins = enablePlugins;
            GalaSoft.MvvmLight.Threading.DispatcherHelper.Initialize();
        }

        public static void FocusApplication()
        {
            // The callback runs on a thread-pool thread, so the window work goes through the UI
            // dispatcher.
            Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Current.MainWindow is Window window)
                {
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    window.Activate();
                    // Setting and then clearing Topmost raises the window without leaving it
                    // always on top.
                    window.Topmost = true;
                    window.Topmost = false;
                }
            }));
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var mainWindow = new MainWindow();

            using (var mainViewModel = new MainViewModel(new ViewServices(mainWindow)))
            {
                mainWindow.DataContext = mainViewModel;
                mainWindow.ShowDialog();
            }
        }
    }
}
