// Replaces the AsyncCommand namespace (IAsyncCommand, AsyncRelayCommand, AsyncRelayCommand<T>), which no
// registry serves.
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Nito.Mvvm;

namespace AsyncCommand
{
    /// <summary>
    /// A command that runs asynchronously.
    /// </summary>
    public interface IAsyncCommand : ICommand
    {
        /// <summary>
        /// Gets the latest run; before the first, a completed one.
        /// </summary>
        NotifyTask Execution { get; }
    }

    /// <summary>
    /// An asynchronous command with a parameter of type <typeparamref name="T"/>.
    /// </summary>
    public class AsyncRelayCommand<T> : IAsyncCommand, INotifyPropertyChanged
    {
        private readonly Func<T, Task> _execute;
        private readonly Func<T, bool> _canExecute;
        private EventHandler _canExecuteChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncRelayCommand{T}"/> class.
        /// </summary>
        /// <param name="execute">Runs the command.</param>
        /// <param name="canExecute">Tells whether the command can run.</param>
        public AsyncRelayCommand(Func<T, Task> execute, Func<T, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
            Execution = NotifyTask.CompletedTask;
        }

        /// <summary>
        /// Occurs when <see cref="Execution"/> changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occurs when the command may have become able or unable to run: when a run starts or ends,
        /// and whenever WPF asks its commands again.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                _canExecuteChanged += value;
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                _canExecuteChanged -= value;
                CommandManager.RequerySuggested -= value;
            }
        }

        /// <inheritdoc />
        public NotifyTask Execution { get; private set; }

        /// <inheritdoc />
        public bool CanExecute(object parameter)
        {
            return _canExecute(ConvertParameter(parameter));
        }

        /// <summary>
        /// Starts a run; its outcome is shown by <see cref="Execution"/>.
        /// </summary>
        public async void Execute(object parameter)
        {
            Execution = NotifyTask.Create(_execute(ConvertParameter(parameter)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Execution)));
            _canExecuteChanged?.Invoke(this, EventArgs.Empty);
            await Execution.TaskCompleted;
            _canExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Converts a view's parameter; none gives the default of <typeparamref name="T"/>.
        /// </summary>
        private static T ConvertParameter(object parameter)
        {
            return parameter == null ? default : (T)parameter;
        }
    }

    /// <summary>
    /// An asynchronous command without a parameter.
    /// </summary>
    public sealed class AsyncRelayCommand : AsyncRelayCommand<object>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncRelayCommand"/> class.
        /// </summary>
        /// <param name="execute">Runs the command.</param>
        /// <param name="canExecute">Tells whether the command can run.</param>
        public AsyncRelayCommand(Func<Task> execute, Func<bool> canExecute)
            : base(_ => execute(), _ => canExecute())
        {
        }
    }
}
