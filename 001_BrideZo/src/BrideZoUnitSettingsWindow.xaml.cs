/*
 * Lets the user edit the unit's stepping and timing values and its COM port, then saves them and
 * sends them to the device on a background worker. The constructor fills the port list before
 * copying the settings into the text boxes, so the stored port can be selected only if it is among
 * the detected ports. Saving checks the port and the numeric fields and writes the parsed values
 * into the shared settings object. It then hands saving and sending to a worker, whose completion
 * handler closes the wait window, reports the outcome and closes this window on success. IsSending
 * makes further save clicks return early while a send is running.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrideZo
{
    /// <summary>
    /// Interaction logic for BrideZoUnitSettings.xaml
    /// </summary>
    public partial class BrideZoUnitSettingsWindow : Window
    {
        /// <summary>
        /// This is the object passed in by the caller, not a copy, so values written here are
        /// visible to the caller even if the send later fails.
        /// </summary>
        private BrideZoUnitSettings Settings;
        private PleaseWait WaitWindow;

        /// <summary>
        /// Set just before the worker starts and cleared in the completion handler on both success
        /// and error; while it is true, SaveSettings returns after the port-selected check.
        /// </summary>
        private bool IsSending;

        public BrideZoUnitSettingsWindow(BrideZoUnitSettings settings)
        {
            InitializeComponent();
            // Ports are detected before UpdateTextboxes so the combo box already holds the items
            // that the stored port is matched against.
            DetectPorts();
            Settings = settings;
            UpdateTextboxes();
            IsSending = false;
        }

        private void UpdateTextboxes()
        {
            if (Settings != null)
            {
                txtStepsPerRev.Text = Settings.StepsPerRevolution.ToString();
                txtFramesPerRev.Text = Settings.FramesPerRevolution.ToString();
                txtStepsPerFrame.Text = Settings.StepsPerFrame.ToString();
                txtFocusDelay.Text = Settings.AutoFocusDelay.ToString();
                txtShutterDelay.Text = Settings.ShutterDelay.ToString();
                txtExposureDelay.Text = Settings.ExposureDelay.ToString();
                txtFlashDelay.Text = Settings.FlashDelay.ToString();
                txtStepDelay.Text = Settings.StepDelay.ToString();
                // If the stored port is not among the detected items, the selection is left
                // unchanged, and SaveSettings rejects the save if nothing ends up selected.
                if (cbxCOMports.Items.Contains(Settings.COMport)) cbxCOMports.SelectedValue = Settings.COMport;
            }
        }

        private void btnDetectPorts_Click(object sender, RoutedEventArgs e)
        {
            DetectPorts();
        }

        private void DetectPorts()
        {
            // Clearing first makes repeated detection replace the list rather than append to it.
            cbxCOMports.Items.Clear();
            string[] ports = BrideZoUnitSettings.GetPorts();

            if (ports.Count() > 0)
            {
                foreach (String port in ports)
                    cbxCOMports.Items.Add(port);
                cbxCOMports.IsEnabled = true;
            }
            else
            {
                // When no ports exist, a disabled placeholder is the only entry, so the user
                // cannot pick it as a port.
                cbxCOMports.Items.Add("None");
                cbxCOMports.IsEnabled = false;
            }
        }

        /// <summary>
        /// Queries the ports again at call time instead of trusting the combo box list, so a device
        /// unplugged since detection is caught; both failure paths warn the user and return false.
        /// </summary>
        private bool CheckCurrentPort()
        {
            string[] ports = BrideZoUnitSettings.GetPorts();
            
            if (ports.Count() > 0)
            {
                if (ports.Contains(Settings.COMport)) return true;

                MessageBox.Show("Invalid COM port selected.\r\n\r\nPlease ensure the Bridezo unit is connected to the computer,\r\npress the \"Detect Ports\" button,\r\nand select the proper port from the list.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            else
            {
                MessageBox.Show("No device connected.\r\n\r\nPlease ensure the Bridezo unit is connected to the computer,\r\npress the \"Detect Ports\" button,\r\nand select the proper port from the list.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private void SaveSettings(object sender, RoutedEventArgs e)
        {
            // SelectedValue is null when nothing is selected, and IsNullOrWhiteSpace rejects that
            // as well as blank text.
            string selectedPort = (string)cbxCOMports.SelectedValue;
            if (string.IsNullOrWhiteSpace(selectedPort))
            {
                MessageBox.Show("You must select a COM port.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (IsSending) return;
            
            // The port is stored before the remaining checks, so it stays on the settings object
            // even when they fail.
            Settings.COMport = selectedPort;
            if (!CheckCurrentPort()) return;
            // TryParse catches text the input filters let through, such as an empty box or digits
            // too large for Int32, for example 99999999999.
            if (new[] { txtStepsPerRev, txtFramesPerRev, txtStepsPerFrame, txtFocusDelay, txtShutterDelay, txtExposureDelay, txtFlashDelay, txtStepDelay }.Any(box => !Int32.TryParse(box.Text, out _)))
            {
                MessageBox.Show("Every value must be a whole number.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Set before the wait window and worker start, so a second click during sending
            // returns at the IsSending check.
            IsSending = true;

            WaitWindow = new PleaseWait("Sending Settings...");
            WaitWindow.Show();

            // These Parse calls cannot throw, because every box passed TryParse above.
            Settings.StepsPerRevolution = Int32.Parse(txtStepsPerRev.Text);
            Settings.FramesPerRevolution = Int32.Parse(txtFramesPerRev.Text);
            Settings.StepsPerFrame = Int32.Parse(txtStepsPerFrame.Text);
            Settings.AutoFocusDelay = Int32.Parse(txtFocusDelay.Text);
            Settings.ShutterDelay = Int32.Parse(txtShutterDelay.Text);
            Settings.ExposureDelay = Int32.Parse(txtExposureDelay.Text);
            Settings.FlashDelay = Int32.Parse(txtFlashDelay.Text);
            Settings.StepDelay = Int32.Parse(txtStepDelay.Text);

            System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += new System.ComponentModel.DoWorkEventHandler(sendingWorker_DoWork);
            bw.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(sendingWorker_RunWorkerCompleted);
            // BackgroundWorker raises RunWorkerCompleted on the thread that started it, so the
            // completion handler can safely touch the window and controls.
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Runs off the UI thread and touches only the settings object. Saving happens before
        /// sending, and an exception from either call arrives in e.Error of the completion handler.
        /// </summary>
        void sendingWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            System.ComponentModel.BackgroundWorker worker = sender as System.ComponentModel.BackgroundWorker;

            Settings.SaveSettings();
            Settings.SendDataToDevice();
        }

        void sendingWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Closed first in both outcomes; on error IsSending is cleared and this window stays
            // open so the user can try again.
            WaitWindow.Close();
            if (e.Error != null)
            {
                IsSending = false;
                MessageBox.Show("The settings could not be sent to the device.\r\n\r\n" + e.Error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            MessageBox.Show("Settings sent to device.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            IsSending = false;
            this.Close();
        }

        private void btnResetDefault_Click(object sender, RoutedEventArgs e)
        {
            // Resets the shared settings object itself, not only the display, so the defaults
            // remain even if the user then cancels.
            Settings.SetValuesToDefault();
            UpdateTextboxes();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ForceNumericInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the input handled when it is not all digits stops the typed text from
            // reaching the text box.
            e.Handled = IsTextNotNumeric(e.Text);
        }

        private void ForceNumericPasting(object sender, DataObjectPastingEventArgs e)
        {
            // A paste goes through only when it is string data made only of digits; any other data
            // format is cancelled.
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                if (IsTextNotNumeric(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        private bool IsTextNotNumeric(string text)
        {
            // The pattern is anchored, so the whole text must be one or more digits; an empty
            // string counts as not numeric.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^\\d+$");
            return !regex.IsMatch(text);
        }
    }
}
