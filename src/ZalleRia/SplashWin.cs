using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZalleRia
{
    /// <summary>
    /// A small window that shows the latest line of a first start's progress.
    /// </summary>
    public class SplashWin : Window, ISplashScreen
    {
        private readonly TextBlock msgLine = new TextBlock() { Margin = new Thickness(20), MinWidth = 300 };

        public SplashWin()
        {
            Title = "ZalleRia";
            WindowStyle = WindowStyle.ToolWindow;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SizeToContent = SizeToContent.WidthAndHeight;
            Content = msgLine;
        }

        public bool AddMessage(string message)
        {
            msgLine.Text = message;
            // Start-up runs on this thread, so the line is drawn before the work goes on.
            Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
            return true;
        }

        public void LoadComplete()
        {
            Close();
        }
    }
}
