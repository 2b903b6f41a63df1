using System.Windows;

namespace BrideZo
{
    /// <summary>
    /// Modeless progress window for long jobs; it has no title bar, so only the job that opened it
    /// closes it.
    /// </summary>
    public partial class PleaseWait : Window
    {
        public PleaseWait(string message)
        {
            InitializeComponent();
            lblMessage.Text = message;
        }

        public void UpdateProgress(int current, int total)
        {
            pbProgress.IsIndeterminate = false;
            pbProgress.Maximum = total;
            pbProgress.Value = current;
            lblProgress.Text = current + " of " + total;
        }
    }
}
