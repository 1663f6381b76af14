namespace SharedLib.ViewModels
{
    using System;
    using SharedLib.Views;

    /// <summary>
    /// View model of a view; IsValid tells whether its data may be accepted.
    /// </summary>
    public class ValidateViewModelBase<TView> : PropertyChangedBase where TView : IClosableView
    {
        public ValidateViewModelBase(TView view)
        {
            if (view == null)
                throw new ArgumentNullException(nameof(view));
            ViewCore = view;
            PropertyChanged += (sender, e) => OnResetCommands();
        }

        public TView ViewCore { get; }

        /// <summary>
        /// True while Validate finds the data acceptable.
        /// </summary>
        [IgnorePropertyModification]
        public bool IsValid => Validate();

        protected virtual bool Validate() => true;

        /// <summary>
        /// Called after every property change so commands can re-evaluate whether they run.
        /// </summary>
        protected virtual void OnResetCommands()
        {
        }
    }

    /// <summary>
    /// View model that selects items of one type.
    /// </summary>
    public class SelectViewModelBaseOfType<TItemType, TView> : ValidateViewModelBase<TView> where TView : IClosableView
    {
        public SelectViewModelBaseOfType(TView view) : base(view)
        {
        }
    }

    /// <summary>
    /// View model of a list of items, accepted or cancelled through its commands.
    /// </summary>
    public abstract class ItemsListViewModelBase<TView> : ValidateViewModelBase<TView> where TView : IClosableView
    {
        private SimpleCommand<object, object> acceptCommand;
        private SimpleCommand<object, object> cancelCommand;

        protected ItemsListViewModelBase(TView view) : base(view)
        {
        }

        [IgnorePropertyModification]
        public SimpleCommand<object, object> AcceptCommand => acceptCommand ??= new SimpleCommand<object, object>(OnCanAcceptCommand, OnAcceptCommand);

        [IgnorePropertyModification]
        public SimpleCommand<object, object> CancelCommand => cancelCommand ??= new SimpleCommand<object, object>(OnCanCancelCommand, OnCancelCommand);

        protected abstract bool OnCanAcceptCommand(object parameter);
        protected abstract void OnAcceptCommand(object parameter);
        protected abstract bool OnCanCancelCommand(object parameter);
        protected abstract void OnCancelCommand(object parameter);

        protected override void OnResetCommands()
        {
            base.OnResetCommands();
            acceptCommand?.RaiseCanExecuteChanged();
            cancelCommand?.RaiseCanExecuteChanged();
        }
    }
}
