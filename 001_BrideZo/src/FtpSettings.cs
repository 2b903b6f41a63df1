/*
 * Stores upload server connection values and saves or loads them by XML-serializing the whole
 * object to one file under the roaming application data folder. SaveInfo creates the folder when
 * it is absent and overwrites the file. The static GetInfo reads the file back and returns null
 * when the folder or file is missing or the XML cannot be read as this type. XmlSerializer handles
 * the public read/write properties, so those six values are what round-trips; the two constants
 * only build the path that both methods share.
 */
using System;
using System.Xml.Serialization;
using System.IO;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BrideZo
{
    /// <summary>
    /// Upload server settings, kept as XML in BrideZo/Settings.dat under the user's application
    /// data folder. The port is kept as a string, exactly as entered.
    /// </summary>
    [Serializable]
    public class FtpSettings
    {
        private string _host;

        private string _port;

        private string _username;

        private string _password;

        private string _path;

        /// <summary>
        /// Starts with a slash because it is appended straight onto the application data path;
        /// const members are not serialized.
        /// </summary>
        public const string FTP_FOLDER = "/BrideZo";

        public const string FTP_FILE = "/Settings.dat";

        private bool _enableSsl;

        public string Host
        {
            get
            {
                return this._host;
            }
            set
            {
                this._host = value;
            }
        }

        public string Port
        {
            get
            {
                return this._port;
            }
            set
            {
                this._port = value;
            }
        }

        public string Username
        {
            get
            {
                return this._username;
            }
            set
            {
                this._username = value;
            }
        }

        public string Password
        {
            get
            {
                return this._password;
            }
            set
            {
                this._password = value;
            }
        }

        public string Path
        {
            get
            {
                return this._path;
            }
            set
            {
                this._path = value;
            }
        }

        public bool EnableSSL
        {
            get
            {
                return this._enableSsl;
            }
            set
            {
                this._enableSsl = value;
            }
        }

        /// <summary>
        /// Opening an existing file with StreamWriter truncates it, so each call replaces whatever
        /// GetInfo would have read before.
        /// </summary>
        public void SaveInfo()
        {
            DirectoryInfo folder = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + FtpSettings.FTP_FOLDER);

            // StreamWriter cannot create missing directories, so the folder must exist before the
            // file is opened.
            if (!folder.Exists)
                folder.Create();

            string filename = folder.FullName + FtpSettings.FTP_FILE;
            StreamWriter sw = new StreamWriter(filename);
            try
            {
                System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(FtpSettings));

                xmlSerializer.Serialize(sw, this);
            }
            finally
            {
                // Runs even when serialization throws, so the handle is closed; the file may then
                // hold partial XML, which GetInfo turns into null.
                sw.Dispose();
            }
        }

        /// <summary>
        /// The StreamReader is opened outside the inner catch, so an I/O error there still
        /// propagates; only failures while deserializing become null.
        /// </summary>
        public static FtpSettings GetInfo()
        {
            DirectoryInfo folder = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + FtpSettings.FTP_FOLDER);

            if (folder.Exists)
            {
                string filename = folder.FullName + FtpSettings.FTP_FILE;

                if (File.Exists(filename))
                {
                    StreamReader sw = new StreamReader(filename);
                    try
                    {
                        // Catching every exception here makes a malformed or foreign file look the
                        // same as having no saved settings.
                        try
                        {
                            System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(FtpSettings));

                            FtpSettings ft = (FtpSettings)xmlSerializer.Deserialize(sw);

                            return ft;
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        sw.Dispose();
                    }
                }
            }

            return null;
        }
    }
}
