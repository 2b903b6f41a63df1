using System.Windows;

namespace BrideZo
{
    public partial class AddLicenseKey : Window
    {
        public AddLicenseKey()
        {
            InitializeComponent();
        }
    }
}
