/*
 * Supplies change notification and commands for view models. Set stores a value and raises
 * PropertyChanged only when it differs. RelayCommand adapts delegates to WPF commands and reports
 * any exception from its action through the logger and a toast, so the exception does not escape.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using LanriVio.Core;
using LanriVio.UI.Services;

namespace LanriVio.UI.ViewModels
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Compares with the type's default equality comparer and returns false without raising
        /// anything when the value is unchanged; CallerMemberName fills name with the calling
        /// property.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Used for computed properties that have no backing field to pass through Set.
        /// </summary>
        protected void OnPropertiesChanged(params string[] names)
        {
            foreach (var n in names) OnPropertyChanged(n);
        }
    }

    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action execute) : this(_ => execute()) { }

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Hooks CommandManager.RequerySuggested, so bound controls recheck CanExecute on WPF's
        /// requery passes rather than on an explicit raise.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// Without a predicate the command is always executable.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object? parameter)
        {
            // Exceptions from the action are logged and shown as an error toast, and are not
            // rethrown to the caller.
            try { _execute(parameter); }
            catch (Exception ex)
            {
                Logger.Error(L.Get("main.commandFailed"), ex);
                ToastService.Error(L.Get("common.error"), ex.Message);
            }
        }
    }
}
