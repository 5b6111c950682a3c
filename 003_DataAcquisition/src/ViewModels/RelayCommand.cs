/*
 * Provides the ICommand implementations used by the view models. RelayCommand wraps a synchronous
 * delegate, and RelayCommand<T> adds a typed parameter on top of it. AsyncRelayCommand awaits a
 * task and refuses a second run until that task ends. All three hand CanExecuteChanged to WPF's
 * CommandManager, so bound controls requery on input or on RaiseCanExecuteChanged.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DataAcquisition.ViewModels
{
    /// <summary>A command that runs a delegate, with an optional CanExecute.</summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        /// <summary>
        /// Parameterless delegates are wrapped to ignore the parameter. A null canExecute stays
        /// null, so CanExecute returns true.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : this(_ => execute(), canExecute == null ? null : _ => canExecute())
        {
        }

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Handlers are attached to CommandManager.RequerySuggested, which WPF raises on input and
        /// focus changes and which holds its handlers only weakly.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => _execute(parameter);

        /// <summary>
        /// Asks WPF to requery every command, not only this one.
        /// </summary>
        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>A command whose parameter is of type <typeparamref name="T"/>.</summary>
    public class RelayCommand<T> : RelayCommand
    {
        /// <summary>
        /// The parameter is cast to T, so with a value-type T a null parameter throws on that cast.
        /// </summary>
        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
            : base(p => execute((T)p), canExecute == null ? null : p => canExecute((T)p))
        {
        }
    }

    /// <summary>A command that runs an asynchronous delegate and cannot run twice at once.</summary>
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _canExecute;
        private bool _isExecuting;

        public AsyncRelayCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => !_isExecuting && (_canExecute?.Invoke() ?? true);

        public async void Execute(object parameter)
        {
            // Checked again because Execute can be called directly, without CanExecute first.
            if (!CanExecute(parameter)) return;
            _isExecuting = true;
            RaiseCanExecuteChanged();
            try
            {
                await _execute();
            }
            finally
            {
                // Cleared in finally, so a failed task still frees the command; the exception then
                // surfaces from this async void method.
                _isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
