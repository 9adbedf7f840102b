// Stand-in for WPF's System.Windows.MessageBox, for running the program's jobs under Mono:
// instead of a window it writes the caption and the text to standard error and answers OK.
using System;

namespace System.Windows
{
    public enum MessageBoxResult
    {
        None = 0,
        OK = 1
    }

    public sealed class MessageBox
    {
        private MessageBox()
        {
        }

        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            Console.Error.WriteLine(caption + ": " + messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}
