/*
 * Window that lets the user pick a serial port and send stop, preview or start commands through
 * the BrideZoUnitSettings object passed in. The port list is filled from
 * BrideZoUnitSettings.GetPorts in the constructor and again on Detect Ports. Each command button
 * follows the same order. It requires a selection, copies that selection into Settings.COMport,
 * and then checks that the port is still reported by the system. Only after that does it call the
 * matching command method.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

namespace BrideZo
{
    /// <summary>
    /// Interaction logic for BrideZoUnitControlWindow.xaml
    /// </summary>
    public partial class BrideZoUnitControlWindow : Window
    {
        private BrideZoUnitSettings Settings { get; set; }
        private bool UnitActive { get; set; }
        
        public BrideZoUnitControlWindow(BrideZoUnitSettings settings)
        {
            InitializeComponent();
            // Ports are listed before the saved port is applied, so the SelectedValue assignment
            // below can only select an entry that is already in the list.
            DetectPorts();
            Settings = settings;
            if (!string.IsNullOrWhiteSpace(Settings.COMport))
                cbxCOMports.SelectedValue = Settings.COMport;
            UnitActive = false;
        }

        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            string readComPort = (string)cbxCOMports.SelectedValue;
            if (string.IsNullOrWhiteSpace(readComPort))
            {
                MessageBox.Show("You must select a COM port.", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Settings is the object the caller passed in, so the chosen port stays on it after
            // this window closes.
            Settings.COMport = readComPort;
            // The port list is read again here because the device may have been unplugged since
            // the combo box was filled.
            if (CheckCurrentPort())
                Settings.StopUnit();
        }

        private void btnPreview_Click(object sender, RoutedEventArgs e)
        {
            string readComPort = (string)cbxCOMports.SelectedValue;
            if (string.IsNullOrWhiteSpace(readComPort))
            {
                MessageBox.Show("You must select a COM port.", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            Settings.COMport = readComPort;
            if (CheckCurrentPort())
                Settings.StartPreview();
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            string readComPort = (string)cbxCOMports.SelectedValue;
            if (string.IsNullOrWhiteSpace(readComPort))
            {
                MessageBox.Show("You must select a COM port.", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            Settings.COMport = readComPort;
            if (CheckCurrentPort())
                Settings.StartShoot();
        }

        private void btnDetectPorts_Click(object sender, RoutedEventArgs e)
        {
            DetectPorts();
        }

        private void DetectPorts()
        {
            // Clearing first means each detection rebuilds the list from scratch, and any current
            // selection is lost.
            cbxCOMports.Items.Clear();
            string[] ports = BrideZoUnitSettings.GetPorts();
            if (ports.Count() > 0)
            {
                foreach (string port in ports)
                {
                    cbxCOMports.Items.Add(port);
                }
                cbxCOMports.IsEnabled = true;
            }
            else
            {
                // With no ports, the "None" placeholder is shown and the box is disabled, so the
                // placeholder cannot be picked as a port.
                cbxCOMports.Items.Add("None");
                cbxCOMports.IsEnabled = false;
            }
        }

        /// <summary>
        /// Returns true only when Settings.COMport is among the ports the system currently reports.
        /// Otherwise it shows one of two messages and returns false: one for a wrong port, one for
        /// no ports at all. For example, with COM3 chosen and only COM4 present, the user gets the
        /// invalid-port message. With an empty list, the user gets the no-device message.
        /// </summary>
        private bool CheckCurrentPort()
        {
            string[] ports = BrideZoUnitSettings.GetPorts();
            if (ports.Count() > 0)
            {
                if(ports.Contains(Settings.COMport))
                    return true;


                MessageBox.Show("Invalid COM port selected.\r\n\r\nPlease ensure the Bridezo unit is connected to the computer,\r\npress the \"Detect Ports\" button,\r\nand select the proper port from the list.", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            else
            {
                MessageBox.Show("No device connected.\r\n\r\nPlease ensure the Bridezo unit is connected to the computer,\r\npress the \"Detect Ports\" button,\r\nand select the proper port from the list.", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
        }





    }
}
