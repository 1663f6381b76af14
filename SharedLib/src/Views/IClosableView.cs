namespace SharedLib.Views
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// A window a view model shows, hides and closes; a WPF Window implements it as it is.
    /// </summary>
    public interface IClosableView
    {
        Dispatcher Dispatcher { get; }
        Window Owner { get; set; }
        ResizeMode ResizeMode { get; set; }
        WindowStartupLocation WindowStartupLocation { get; set; }
        bool ShowActivated { get; set; }
        /// <summary>
        /// Setting DialogResult closes the window. WPF allows it only on a window shown with
        /// ShowDialog.
        /// </summary>
        bool? DialogResult { get; set; }
        double MinWidth { get; set; }
        double MaxWidth { get; set; }
        double Width { get; set; }
        double Height { get; set; }
        double Left { get; set; }
        double Top { get; set; }
        /// <summary>
        /// This is the rendered size, zero until the first layout pass; Width and Height are the
        /// requested size.
        /// </summary>
        double ActualWidth { get; }
        double ActualHeight { get; }

        event CancelEventHandler Closing;
        event EventHandler Closed;
        event RoutedEventHandler Loaded;

        void Show();
        bool? ShowDialog();
        void Hide();
        void Close();
    }
}
