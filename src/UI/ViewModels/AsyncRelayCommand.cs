using System;
using System.Threading.Tasks;
using System.Windows.Input;
using LanriVio.Core;
using LanriVio.UI.Services;

namespace LanriVio.UI.ViewModels
{
    /// <summary>
    /// ICommand for async work. It is disabled while its task runs, so a second click does not
    /// start the work twice; failures are logged and shown as an error toast, like RelayCommand.
    /// </summary>
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<object?, Task> _execute;
        private readonly Func<object?, bool>? _canExecute;
        private bool _running;

        public AsyncRelayCommand(Func<Task> execute, Func<object?, bool>? canExecute = null)
            : this(_ => execute(), canExecute) { }

        public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke(parameter) ?? true);

        public async void Execute(object? parameter)
        {
            if (_running) return;
            _running = true;
            CommandManager.InvalidateRequerySuggested();
            try { await _execute(parameter); }
            catch (Exception ex)
            {
                Logger.Error(L.Get("main.commandFailed"), ex);
                ToastService.Error(L.Get("common.error"), ex.Message);
            }
            finally
            {
                _running = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>A page view model that loads its data each time it is navigated to.</summary>
    public interface IPage
    {
        Task OnNavigatedToAsync();
    }
}
