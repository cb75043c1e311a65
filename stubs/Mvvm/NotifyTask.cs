// Replaces NotifyTask of the Nito.Mvvm.Async package (Nito.Mvvm), which no registry serves.
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Nito.Mvvm
{
    /// <summary>
    /// Watches a task and tells the views when it completes.
    /// </summary>
    public sealed class NotifyTask : INotifyPropertyChanged
    {
        private readonly Task _task;

        private NotifyTask(Task task)
        {
            _task = task;
            TaskCompleted = MonitorTaskAsync(task);
        }

        /// <summary>
        /// Occurs when the task completes, for each property that changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets a <see cref="NotifyTask"/> of a task that has already completed.
        /// </summary>
        public static NotifyTask CompletedTask => new NotifyTask(Task.CompletedTask);

        /// <summary>
        /// Gets a task that completes when the watched task ends, and never faults.
        /// </summary>
        public Task TaskCompleted { get; }

        /// <summary>
        /// Gets a value indicating whether the task has ended, in any way.
        /// </summary>
        public bool IsCompleted => _task.IsCompleted;

        /// <summary>
        /// Gets a value indicating whether the task has not ended yet.
        /// </summary>
        public bool IsNotCompleted => !_task.IsCompleted;

        /// <summary>
        /// Gets a value indicating whether the task ended without error or cancellation.
        /// </summary>
        public bool IsSuccessfullyCompleted => _task.Status == TaskStatus.RanToCompletion;

        /// <summary>
        /// Gets a value indicating whether the task ended with an error.
        /// </summary>
        public bool IsFaulted => _task.IsFaulted;

        /// <summary>
        /// Gets the message of the task's error; null unless the task ended with one.
        /// </summary>
        public string ErrorMessage => _task.Exception?.InnerException?.Message;

        /// <summary>
        /// Watches <paramref name="task"/>.
        /// </summary>
        public static NotifyTask Create(Task task)
        {
            return new NotifyTask(task);
        }

        /// <summary>
        /// Starts <paramref name="asyncAction"/> and watches its task.
        /// </summary>
        public static NotifyTask Create(Func<Task> asyncAction)
        {
            return new NotifyTask(asyncAction());
        }

        private async Task MonitorTaskAsync(Task task)
        {
            try
            {
                await task;
            }
            catch
            {
                // The outcome is read from the task itself.
            }
            finally
            {
                OnPropertyChanged(nameof(IsCompleted));
                OnPropertyChanged(nameof(IsNotCompleted));
                OnPropertyChanged(nameof(IsSuccessfullyCompleted));
                OnPropertyChanged(nameof(IsFaulted));
                OnPropertyChanged(nameof(ErrorMessage));
            }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
