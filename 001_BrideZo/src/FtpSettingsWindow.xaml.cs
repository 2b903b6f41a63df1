using System.Windows;

namespace BrideZo
{
    /// <summary>Edits the upload server settings and saves them with FtpSettings.SaveInfo.</summary>
    public partial class FtpSettingsWindow : Window
    {
        private readonly FtpSettings settings;

        public FtpSettingsWindow()
        {
            InitializeComponent();
            settings = FtpSettings.GetInfo() ?? new FtpSettings();
            txtHost.Text = settings.Host;
            txtPort.Text = settings.Port;
            txtUsername.Text = settings.Username;
            txtPassword.Password = settings.Password;
            txtPath.Text = settings.Path;
            chkEnableSSL.IsChecked = settings.EnableSSL;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            settings.Host = txtHost.Text.Trim();
            settings.Port = txtPort.Text.Trim();
            settings.Username = txtUsername.Text;
            settings.Password = txtPassword.Password;
            settings.Path = txtPath.Text.Trim();
            settings.EnableSSL = chkEnableSSL.IsChecked == true;
            settings.SaveInfo();
            DialogResult = true;
        }
    }
}
