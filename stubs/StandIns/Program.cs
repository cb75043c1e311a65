// Starts the plain stand-ins for the host's configuration service and service manager on the message bus.
using System;
using System.Threading;
using Stubs.Hosts;

namespace Stubs.StandIns
{
    /// <summary>
    /// Runs both stand-ins until Enter or Ctrl+C.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Usage: StandIns [configuration.json] [services.json]; both default to files of those
        /// names in the current folder.
        /// </summary>
        public static void Main(string[] args)
        {
            using (var configuration = new ConfigurationServiceStandIn(args.Length > 0 ? args[0] : "configuration.json"))
            using (var serviceManager = new ServiceManagerStandIn(args.Length > 1 ? args[1] : "services.json"))
            using (var stop = new ManualResetEventSlim())
            {
                configuration.Start();
                serviceManager.Start();
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };

                // Without a console, input ends at once and only Ctrl+C stops the stand-ins.
                new Thread(() =>
                {
                    if (Console.ReadLine() != null)
                    {
                        stop.Set();
                    }
                }) { IsBackground = true }.Start();
                Console.WriteLine("Configuration service and service manager stand-ins are running; press Enter or Ctrl+C to stop.");
                stop.Wait();
            }
        }
    }
}
