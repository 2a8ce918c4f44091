// Stand-in for WPF's System.Windows.MessageBox, compiled into the net10.0 build only, which runs without Windows:
// Show writes the caption and the text to standard error.
namespace System.Windows
{
    internal enum MessageBoxButton { OK }
    internal enum MessageBoxImage { Error }

    internal static class MessageBox
    {
        public static void Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon) => Console.Error.WriteLine(caption + ": " + messageBoxText);
    }
}
