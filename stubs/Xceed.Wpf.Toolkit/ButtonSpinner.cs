// Stands in for the Extended WPF Toolkit's ButtonSpinner, which the package registry here does not
// serve: its content sits between an up and a down button, and each click raises Spin.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public enum SpinDirection
    {
        Increase, Decrease
    }

    public class SpinEventArgs : RoutedEventArgs
    {
        public SpinEventArgs(SpinDirection direction)
        {
            Direction = direction;
        }

        public SpinDirection Direction { get; private set; }
    }

    /// <summary>
    /// A DockPanel, so the child given in XAML fills the room left between the two buttons.
    /// </summary>
    public class ButtonSpinner : DockPanel
    {
        public event EventHandler<SpinEventArgs> Spin;

        public ButtonSpinner()
        {
            AddButton("\u25B2", Dock.Right, SpinDirection.Increase);
            AddButton("\u25BC", Dock.Left, SpinDirection.Decrease);
        }

        private void AddButton(string face, Dock side, SpinDirection direction)
        {
            Button button = new Button { Content = face, Padding = new Thickness(4, 0, 4, 0) };
            button.Click += (sender, e) =>
            {
                if (Spin != null)
                {
                    Spin(this, new SpinEventArgs(direction));
                }
            };
            SetDock(button, side);
            Children.Add(button);
        }
    }
}
