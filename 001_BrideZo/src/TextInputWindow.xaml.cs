/*
 * Modal text prompt: OK copies the box into FinalInput and closes the dialog.
 */
using System.Windows;

namespace BrideZo
{
    public partial class TextInputWindow : Window
    {
        public TextInputWindow(string title, string label, string initialText, string description)
        {
            InitializeComponent();
            Title = title;
            lblInput.Content = label;
            txtInput.Text = initialText;
            lblDescription.Text = description;
            txtInput.Focus();
        }

        public string FinalInput { get; private set; }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            FinalInput = txtInput.Text;
            // Setting DialogResult closes a window opened with ShowDialog, and that call returns
            // true.
            DialogResult = true;
        }
    }
}
