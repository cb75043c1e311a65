using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    internal static class ProcessExtensions
    {
        /// <summary>
        /// Starts the process and returns a task that completes when it exits, with no time limit.
        /// </summary>
        public static Task RunAsync(this Process process, CancellationToken token)
        {
            return process.RunAsync(Timeout.Infinite, token);
        }

        /// <summary>
        /// Starts the process and returns a task that completes when it exits. The process is
        /// started before this returns, so its redirected streams can be read at once. A failed
        /// start gives a faulted task; when timeout milliseconds pass the process is killed and the
        /// task faults with TimeoutException, and when the token is cancelled it is killed and the
        /// task is cancelled.
        /// </summary>
        public static Task RunAsync(this Process process, int timeout, CancellationToken token)
        {
            var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            process.EnableRaisingEvents = true;
            process.Exited += (sender, e) => exited.TrySetResult(true);
            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }

            return WaitForExitAsync(process, exited, timeout, token);
        }

        private static async Task WaitForExitAsync(Process process, TaskCompletionSource<bool> exited, int timeout, CancellationToken token)
        {
            try
            {
                await exited.WaitWithTimeoutAsync(timeout, token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is TimeoutException || e is OperationCanceledException)
            {
                try
                {
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // The process has exited meanwhile.
                }
                catch (Win32Exception)
                {
                    // The process is exiting or cannot be ended.
                }

                throw;
            }
        }
    }
}
