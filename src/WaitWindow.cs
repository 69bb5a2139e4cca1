using System.Windows;
using System.Windows.Controls;

namespace Resto.Front.Api.PelraBex
{
    /// <summary>
    /// Shown while a payment waits for the service; its one button closes it, which cancels the
    /// payment.
    /// </summary>
    public class WaitWindow : Window
    {
        public WaitWindow(string buttonText)
        {
            Title = "Яндекс.Еда";
            Width = 300;
            Height = 150;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var button = new Button { Content = buttonText, Margin = new Thickness(20) };
            button.Click += (s, e) => Close();
            Content = button;
        }
    }
}
