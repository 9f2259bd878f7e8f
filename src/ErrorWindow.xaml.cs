/*
 * Shows an error text in a read-only, scrollable box under the given window title, with a button
 * that just closes the window.
 */
using System.Windows;

namespace SimpleImageConverter
{
    public partial class ErrorWindow : Window
    {
        public ErrorWindow(string title, string errorMessage)
        {
            InitializeComponent();
            this.Title = title;
            ErrorTextBox.Text = errorMessage;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
