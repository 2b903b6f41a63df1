using System.Windows;

namespace BrideZo
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Loads the XAML markup: the program's name, with its version filled in here.
        /// </summary>
        public AboutWindow()
        {
            InitializeComponent();
            lblVersion.Text = "Version " + typeof(AboutWindow).Assembly.GetName().Version;
        }
    }
}
