/*
 * Awaits a TaskCompletionSource's task, cancelling it when the caller's token fires or after
 * timeout milliseconds, and reports the timeout case as a TimeoutException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    internal static class TaskCompletionSourceExtensions
    {
        public static async Task<TResult> WaitWithTimeoutAsync<TResult>(this TaskCompletionSource<TResult> completionSource, int timeout, CancellationToken token)
        {
            try
            {
                using (var timeoutSource = new CancellationTokenSource(timeout))
                {
                    var timeoutToken = timeoutSource.Token;

                    // TrySetCanceled is used because the source may already be complete. Both
                    // registrations are disposed after the await, so later callbacks cannot touch
                    // it.
                    using (token.Register(() => completionSource.TrySetCanceled(token), false))
                    using (timeoutToken.Register(() => completionSource.TrySetCanceled(timeoutToken), false))
                    {
                        return await completionSource.Task.ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // The filter lets a caller cancellation propagate as OperationCanceledException.
                // Any other cancellation, including the timeout, becomes a TimeoutException.
                throw new TimeoutException();
            }
        } 
    }
}
