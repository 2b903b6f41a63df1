/*
 * Holds the unit's delay, step and frame parameters plus the serial port name, and persists them
 * as XML. The file sits in the same application-data folder as the program preferences, under a
 * different name. SendDataToDevice opens the port and waits for a line starting with "Serial
 * Listner". It then writes eight code-prefixed values one at a time, waiting for that line again
 * after each one. StartShoot, StartPreview and StopUnit each write a single character. Every
 * serial method does nothing when COMport is blank, and each opens and closes its own connection,
 * so no port stays open between calls.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.IO.Ports;
using System.Threading; // for Thread.Sleep(time); where time is in milliseconds (e.g. Sleep(1000) for one second


namespace BrideZo
{
    [Serializable]
    public class BrideZoUnitSettings
    {
        public const string SETTINGS_FOLDER = "/BrideZo";
        public const string SETTINGS_FILE = "/UnitSettings.dat";

        public int AutoFocusDelay { get; set; }
        public int ShutterDelay { get; set; }
        public int FlashDelay { get; set; }
        public int ExposureDelay { get; set; }
        public int StepDelay { get; set; }
        public int StepsPerRevolution { get; set; }
        public int FramesPerRevolution { get; set; }
        public int StepsPerFrame { get; set; }
        /// <summary>
        /// COMport is serialized along with the numeric values, so GetInfo restores the last port
        /// that was saved.
        /// </summary>
        public string COMport { get; set; }

        public void SaveSettings()
        {
            DirectoryInfo di = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + SETTINGS_FOLDER);
            if (!di.Exists)
                di.Create();

            string path = di.FullName + SETTINGS_FILE;
            using(StreamWriter writer = new StreamWriter(path))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(BrideZoUnitSettings));
                xmlSerializer.Serialize(writer, this);
            }
        }

        public static BrideZoUnitSettings GetInfo()
        {
            DirectoryInfo di = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + SETTINGS_FOLDER);
            if (di.Exists)
            {
                string path = di.FullName + SETTINGS_FILE;
                if (File.Exists(path))
                {
                    using (StreamReader reader = new StreamReader(path))
                    {
                        try
                        {
                            XmlSerializer xmlDeserializer = new XmlSerializer(typeof(BrideZoUnitSettings));
                            BrideZoUnitSettings stng = (BrideZoUnitSettings)xmlDeserializer.Deserialize(reader);
                            return stng;
                        }
                        catch { }
                    }
                }
            }

            BrideZoUnitSettings newStng = new BrideZoUnitSettings();
            newStng.SetValuesToDefault();
            return newStng;
        }

        public static string[] GetPorts()
        {
            // Returns the port names the system currently reports. When none exist the array is
            // empty, which callers test with Count() > 0.
            return System.IO.Ports.SerialPort.GetPortNames();
        }

        /// <summary>
        /// COMport is left untouched, so on a new object it stays null and every serial method does
        /// nothing until a port is set.
        /// </summary>
        public void SetValuesToDefault()
        {
            AutoFocusDelay = 0;
            ShutterDelay = 100;
            FlashDelay = 50;
            ExposureDelay = 1000;
            StepDelay = 50;
            StepsPerRevolution = 200;
            FramesPerRevolution = 70;
            StepsPerFrame = 4;
        }

        public void SendDataToDevice()
        {
            if (!string.IsNullOrWhiteSpace(COMport))
            {
                // Uses 9600 baud, 8 data bits, no parity and one stop bit, the same line settings
                // as every other method here. The device must use matching settings.
                SerialPort serPort = new SerialPort(COMport, 9600, Parity.None, 8, StopBits.One);
                try
                {
                    serPort.Open();
                    string readFlag = "";
                    // Checks about once a second. With the default read timeout, ReadLine waits
                    // until a full line arrives, and the loop repeats until a line starts with the
                    // expected prefix.
                    do
                    {
                        Thread.Sleep(1000); 
                        readFlag = serPort.ReadLine();
                    }
                    while(!readFlag.StartsWith("Serial Listner"));

                    // The values are sent in the fixed order given by their leading digit, 1
                    // through 8.
                    string[] writeValues = GetValuesForDevice();
                    foreach (string value in writeValues)
                    {
                        // Clears leftover input before each value is written, so the line checked
                        // is read after the value just written.
                        serPort.DiscardInBuffer();
                        // Write sends the string with no line terminator appended.
                        serPort.Write(value);
                        do
                        {
                            Thread.Sleep(1000);
                            readFlag = serPort.ReadLine();
                        }
                        while (!readFlag.StartsWith("Serial Listner"));
                    }
                }
                finally
                {
                    // Close and Dispose run even when Open, Write or ReadLine throws, which frees
                    // the port for the next call. The exception still reaches the caller.
                    if (serPort != null)
                    {
                        serPort.Close();
                        serPort.Dispose();
                    }
                }
            }
        }

        private string[] GetValuesForDevice()
        {
            
            // Each entry is a code digit followed by the value padded to at least four digits. For
            // example, StepsPerRevolution 200 gives "10200" and ExposureDelay 1000 gives "61000".
            // A value of 10000 or more yields five or more digits, and a negative value gets a
            // minus sign, so -5 becomes "-0005".
            return new string[] {
                "1" + StepsPerRevolution.ToString("D4"),
                "2" + FramesPerRevolution.ToString("D4"),
                "3" + StepsPerFrame.ToString("D4"),
                "4" + AutoFocusDelay.ToString("D4"),
                "5" + ShutterDelay.ToString("D4"),
                "6" + ExposureDelay.ToString("D4"),
                "7" + FlashDelay.ToString("D4"),
                "8" + StepDelay.ToString("D4")
            };
        }

        public void StartShoot()
        {
            if (!string.IsNullOrWhiteSpace(COMport))
            {
                SerialPort serPort = new SerialPort(COMport, 9600, Parity.None, 8, StopBits.One);
                try
                {
                    serPort.Open();
                    // The command is this one character. No reply is read before the port is
                    // closed.
                    serPort.Write("s");
                }
                finally
                {
                    if (serPort != null)
                    {
                        serPort.Close();
                        serPort.Dispose();
                    }
                }
            }
        }

        public void StartPreview()
        {
            if (!string.IsNullOrWhiteSpace(COMport))
            {
                SerialPort serPort = new SerialPort(COMport, 9600, Parity.None, 8, StopBits.One);
                try
                {
                    serPort.Open();
                    // Same pattern as StartShoot, with "p" as the single command character.
                    serPort.Write("p");
                }
                finally
                {
                    if (serPort != null)
                    {
                        serPort.Close();
                        serPort.Dispose();
                    }
                }
            }
        }

        public void StopUnit()
        {
            if (!string.IsNullOrWhiteSpace(COMport))
            {
                SerialPort serPort = new SerialPort(COMport, 9600, Parity.None, 8, StopBits.One);
                try
                {
                    serPort.Open();
                    // Same pattern as StartShoot, with "x" as the single command character.
                    serPort.Write("x");
                }
                finally
                {
                    if (serPort != null)
                    {
                        serPort.Close();
                        serPort.Dispose();
                    }
                }
            }

        }





    }
}
