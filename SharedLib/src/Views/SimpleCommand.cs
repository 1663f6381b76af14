namespace SharedLib.Views
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// A command made of a can-execute test and an action.
    /// </summary>
    public class SimpleCommand<TCanExecuteParameter, TExecuteParameter> : ICommand
    {
        private readonly Func<TCanExecuteParameter, bool> canExecute;
        private readonly Action<TExecuteParameter> execute;

        public SimpleCommand(Func<TCanExecuteParameter, bool> canExecute, Action<TExecuteParameter> execute)
        {
            this.canExecute = canExecute;
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => canExecute == null || canExecute((TCanExecuteParameter)parameter);

        public void Execute(object parameter) => execute((TExecuteParameter)parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Marks a view model property whose changes do not count as a modification of the edited data.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IgnorePropertyModificationAttribute : Attribute
    {
    }
}
