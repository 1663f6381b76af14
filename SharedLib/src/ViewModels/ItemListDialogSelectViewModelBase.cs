using SharedLib.Views;
using System.Collections.Concurrent;
using System.Windows;
using static System.Net.Mime.MediaTypeNames;

namespace SharedLib.ViewModels
{
    /// <summary>
    /// List-based dialog whose accept and cancel behaviour overrides hooks declared by
    /// ItemsListViewModelBase.
    /// </summary>
    public class ItemListDialogSelectViewModelBase<TView> : ItemsListViewModelBase<TView> where TView : IClosableView
    {
        private string title;
        private string iconResource;



        public ItemListDialogSelectViewModelBase(TView view)
            : base(view)
        {
            this.Title = string.Empty;

            // ResizeMode is left unchanged here, so this dialog can be resized.
            view.ShowActivated = true;
            view.MinWidth = 250;
            view.MaxWidth = 800;
            view.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Application.Current is not null-checked here, so constructing this outside a running
            // WPF application throws.
            // Owner assignment throws when the main window is this view itself or is not yet shown;
            // the dialog then opens without an owner.
            try
            {
                view.Owner = System.Windows.Application.Current.MainWindow;
            }
            catch (System.InvalidOperationException)
            {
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

        protected override bool OnCanCancelCommand(object parameter)
        {
            return true;
        }

        /// <summary>
        /// DialogResult is only set when the view was opened with ShowDialog, because it can only be
        /// set on a modal window.
        /// </summary>
        protected override void OnCancelCommand(object parameter)
        {
            try
            {
                ViewCore.DialogResult = false;
            }
            catch (System.InvalidOperationException)
            {
            }
            ViewCore.Close();

        }

        /// <summary>
        /// Accept follows IsValid alone.
        /// </summary>
        protected override bool OnCanAcceptCommand(object parameter)
        {
            return IsValid;
        }

        protected override void OnAcceptCommand(object parameter)
        {
            try
            {
                ViewCore.DialogResult = true;
            }
            catch (System.InvalidOperationException)
            {
            }
            ViewCore.Close();

        }

    }
}
