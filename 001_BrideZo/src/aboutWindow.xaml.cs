using System.Windows;

namespace BrideZo
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Loads the XAML markup, which defines an empty window.
        /// </summary>
        public AboutWindow()
        {
            InitializeComponent();
        }
    }
}
