using System.Windows;

namespace BrideZo
{
    public partial class FolderNameDialog : Window
    {
        public FolderNameDialog()
        {
            InitializeComponent();
            txtFolderName.Focus();
        }

        public string FolderName { get; private set; }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            FolderName = txtFolderName.Text.Trim();
            if (FolderName.Length > 0) DialogResult = true;
        }
    }
}
