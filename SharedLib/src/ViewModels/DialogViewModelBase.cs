/*
 * Wraps a closable view as a fixed-width, non-resizable dialog centred on the main window. It adds
 * dispatcher-based variants of the show, hide and close calls so they can be requested from any
 * thread. The constructor configures the view and hands its Loaded, Closing and Closed events to
 * virtual no-op handlers. Lazily built Accept and Cancel commands set DialogResult and close the
 * view, with Accept available only while IsValid holds. OnResetCommands refreshes both commands,
 * and OnReposition recentres the dialog when a subclass asks.
 */
using SharedLib.Views;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows;
using static System.Net.Mime.MediaTypeNames;

namespace SharedLib.ViewModels
{
    public class DialogViewModelBase<TView> : ValidateViewModelBase<TView> where TView : IClosableView
    {
        private string title;
        private string iconResource;


        public DialogViewModelBase(TView view)
            : base(view)
        {
            // Set through SetProperty so Title begins empty rather than null.
            this.Title = string.Empty;

            // Keeps the dialog between 250 and 800 wide without user resizing, centred over the
            // owner chosen next.
            view.ResizeMode = ResizeMode.NoResize;
            view.ShowActivated = true;
            view.MinWidth = 250;
            view.MaxWidth = 800;
            view.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Any exception from assigning the main window as owner is swallowed, leaving the
            // dialog unowned; with no running Application the owner is simply null.
            try
            {
                view.Owner = System.Windows.Application.Current?.MainWindow;
            }
            catch
            {
                // do nothing
            }
            // Each event goes to a virtual handler that does nothing here, giving subclasses one
            // place to hook the view's lifecycle.
            view.Closing += OnViewClosing;
            view.Closed += OnViewClosed;
            view.Loaded += OnViewLoaded;

        }



        private SimpleCommand<object, object> acceptCommand;




        [IgnorePropertyModification]
        public SimpleCommand<object, object> AcceptCommand
        {
            get
            {
                if (acceptCommand == null)
                {
                    acceptCommand = new SimpleCommand<object, object>(OnCanAcceptCommand, OnAcceptCommand);
                }
                return acceptCommand;
            }
        }

        private SimpleCommand<object, object> cancelCommand;

        [IgnorePropertyModification]
        public SimpleCommand<object, object> CancelCommand
        {
            get
            {
                if (cancelCommand == null)
                {
                    cancelCommand = new SimpleCommand<object, object>(OnCanCancelCommand, OnCancelCommand);
                }
                return cancelCommand;
            }
        }



        [IgnorePropertyModification]
        public string Title
        {
            get
            {
                return title;
            }

            set
            {
                base.SetProperty<string>(ref this.title, value, "Title");
            }
        }

        [IgnorePropertyModification]
        public string IconResource
        {
            get
            {
                return iconResource;
            }

            protected set
            {
                base.SetProperty<string>(ref this.iconResource, value, "IconResource");
            }
        }


        [IgnorePropertyModification]
        public Window Owner
        {
            get
            {
                return ViewCore.Owner;
            }
            set
            {
                ViewCore.Owner = value;
            }
        }

        /// <summary>
        /// InvokeAsync queues Close on the view's own dispatcher, so callers on other threads can
        /// close it; the returned operation completes once Close has run.
        /// </summary>
        public virtual DispatcherOperation CloseAsync()
        {
            return ViewCore.Dispatcher.InvokeAsync(Close);
        }
        public virtual void Close()
        {
            ViewCore.Close();
        }
        /// <summary>
        /// The operation's result is the bool? from ShowDialog, available only after the modal
        /// dialog has closed.
        /// </summary>
        public virtual DispatcherOperation<bool?> ShowDialogAsync()
        {
            return ViewCore.Dispatcher.InvokeAsync(ShowDialog);
        }
        public virtual bool? ShowDialog()
        {
            return ViewCore.ShowDialog();
        }
        public virtual DispatcherOperation HideAsync()
        {
            return ViewCore.Dispatcher.InvokeAsync(Hide);
        }
        public virtual void Hide()
        {
            ViewCore.Hide();
        }
        public virtual DispatcherOperation ShowAsync()
        {
            return ViewCore.Dispatcher.InvokeAsync(Show);
        }
        public void Show()
        {
            ViewCore.Show();

        }

        protected virtual bool OnCanCancelCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Setting DialogResult throws InvalidOperationException unless the view was shown with
        /// ShowDialog; the exception is swallowed so the following Close also runs for modeless
        /// views.
        /// </summary>
        protected virtual void OnCancelCommand(object parameter)
        {
            try
            {
                ViewCore.DialogResult = false;
            }
            catch (InvalidOperationException ex)
            {

            }

            ViewCore.Close();


        }




        protected virtual bool OnCanAcceptCommand(object parameter)
        {
            return IsValid;
        }

        /// <summary>
        /// Mirrors cancel with true, which a modal ShowDialog call then returns.
        /// </summary>
        protected virtual void OnAcceptCommand(object parameter)
        {
            try
            {

                ViewCore.DialogResult = true;
            }
            catch (InvalidOperationException ex) { }
            ViewCore.Close();


        }



        /// <summary>
        /// Reading the command properties creates them when absent, so both raise CanExecuteChanged
        /// and bound buttons re-check IsValid after the base reset.
        /// </summary>
        protected override void OnResetCommands()
        {
            base.OnResetCommands();
            if (this.CancelCommand != null)
            {
                this.CancelCommand.RaiseCanExecuteChanged();
            }

            if (this.AcceptCommand != null)
            {
                this.AcceptCommand.RaiseCanExecuteChanged();
            }
        }


        protected virtual void OnViewLoaded(Object sender, RoutedEventArgs e)
        {
            // Do nothing
        }




        protected virtual void OnViewClosing(Object sender, CancelEventArgs e)
        {
            // Do nothing
        }

        protected virtual void OnViewClosed(Object sender, EventArgs e)
        {
            // Do nothing
        }

        /// <summary>
        /// Only acts when the view is set to CenterOwner and actually has an owner.
        /// </summary>
        protected virtual void OnReposition()
        {
            if(ViewCore.WindowStartupLocation == System.Windows.WindowStartupLocation.CenterOwner)
            {
                var owner = ViewCore.Owner;
                if (owner != null)
                {

                    // For a maximized owner, whose Left and Top describe its restored bounds, the
                    // dialog is centred on the primary screen from its set Width and Height:
                    // 1366x768 with a 300x200 dialog gives Left 533 and Top 284.
                    if (owner.WindowState == System.Windows.WindowState.Maximized)
                    {
                        var screenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
                        var screenHeight = System.Windows.SystemParameters.PrimaryScreenHeight;

                        var width = ViewCore.Width;
                        var height = ViewCore.Height;

                        ViewCore.Left = screenWidth / 2 - width / 2;
                        ViewCore.Top = screenHeight / 2 - height / 2;
                        return;
                    }



                    // Otherwise it uses its rendered size against the owner's bounds: owner Top
                    // 50, Height 600 and ActualHeight 200 give Top 50 + 200 = 250.
                    ViewCore.Left = owner.Left + (owner.Width - ViewCore.ActualWidth) / 2;
                    ViewCore.Top = owner.Top + (owner.Height - ViewCore.ActualHeight) / 2;
                }
            }
        }
    }
}
