/*
 * Turns a closable view into a fixed-width, non-resizable selection dialog centred on the
 * application's main window. Accept and Cancel commands can be tailored through virtual hooks. The
 * constructor configures the view and routes its Loaded, Closing and Closed events to overridable
 * handlers. Both commands are built lazily; Accept's can-execute check returns IsValid, and each
 * command sets DialogResult before closing the view. OnResetCommands refreshes both after the base
 * class does, and OnReposition recentres the dialog on demand.
 */
using SharedLib.Views;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using static System.Net.Mime.MediaTypeNames;

namespace SharedLib.ViewModels
{
    public class DialogSelectOfTypeViewModelBase<TItemType,TView> : SelectViewModelBaseOfType<TItemType, TView> where TView : IClosableView
    {
        private string title;
        private string iconResource;


        public DialogSelectOfTypeViewModelBase(TView view) 
            : base(view)
        {
            // Goes through SetProperty so the title starts as an empty string rather than null.
            this.Title = string.Empty;

            // Width is held between 250 and 800, the user cannot resize the dialog, and it opens
            // centred over the owner assigned below.
            view.ResizeMode = ResizeMode.NoResize;
            view.ShowActivated = true;
            view.MinWidth = 250;
            view.MaxWidth = 800;
            view.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Owner assignment throws when the main window is this view itself or is not yet shown;
            // the dialog then opens without an owner.
            try
            {
                // When no Application is running, the null-conditional makes the owner null
                // instead of throwing.
                view.Owner = System.Windows.Application.Current?.MainWindow;
            }
            catch (InvalidOperationException)
            {
            }
            // The handlers are virtual no-ops here, so subclasses react to the view's lifecycle by
            // overriding them rather than subscribing again.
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

        /// <summary>
        /// Reads and writes the view's Owner directly, with no backing field and no SetProperty
        /// call, unlike Title.
        /// </summary>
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

        public virtual void Close()
        {
            ViewCore.Close();
        }
        /// <summary>
        /// Blocks until the view closes and returns the DialogResult that OnAcceptCommand or
        /// OnCancelCommand set.
        /// </summary>
        public virtual bool? ShowDialog()
        {
            return ViewCore.ShowDialog();
        }
        public virtual void Hide()
        {
            ViewCore.Hide();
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
        /// DialogResult may only be set on a window shown with ShowDialog; otherwise the exception
        /// is swallowed so Close still runs.
        /// </summary>
        protected virtual void OnCancelCommand(object parameter)
        {
            try
            {
                ViewCore.DialogResult = false;
            }
            catch (InvalidOperationException)
            {
            }
            ViewCore.Close();

        }




        /// <summary>
        /// Accept's availability follows IsValid; bound controls learn of a change only when
        /// OnResetCommands raises CanExecuteChanged.
        /// </summary>
        protected virtual bool OnCanAcceptCommand(object parameter)
        {
            return IsValid;
        }

        /// <summary>
        /// Same sequence as cancel but with true, so a modal ShowDialog call returns true; on a
        /// modeless view only Close takes effect.
        /// </summary>
        protected virtual void OnAcceptCommand(object parameter)
        {
            try
            {
                ViewCore.DialogResult = true;
            }
            catch (InvalidOperationException)
            {
            }
            ViewCore.Close();

        }



        protected override void OnResetCommands()
        {
            base.OnResetCommands();
            // The getters create missing commands, so both are refreshed even if nothing has bound
            // to them yet.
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
        /// Does nothing unless the view uses CenterOwner and has an owner.
        /// </summary>
        protected virtual void OnReposition()
        {
            if (ViewCore.WindowStartupLocation == System.Windows.WindowStartupLocation.CenterOwner)
            {
                var owner = ViewCore.Owner;
                if (owner != null)
                {

                    // A maximized owner's Left and Top give its restored position, so the dialog
                    // is centred on the primary screen from its set Width and Height: a 1920x1080
                    // screen and a 400x300 dialog give Left 760 and Top 390.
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



                    // Otherwise it is centred on the owner using its rendered size: owner Left 100
                    // and Width 1000 with ActualWidth 400 give Left 100 + 300 = 400.
                    ViewCore.Left = owner.Left + (owner.Width - ViewCore.ActualWidth) / 2;
                    ViewCore.Top = owner.Top + (owner.Height - ViewCore.ActualHeight) / 2;
                }
            }
        }
    }
}
