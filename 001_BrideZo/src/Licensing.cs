/*
 * Keeps a license key in an encrypted file under the user's roaming application data folder and
 * validates keys with SKGL. SaveKey wraps the key and the current time in a LicenseInfo,
 * serializes it to XML, encrypts it with ZCrypt and overwrites the file. GetDays reverses those
 * steps with the same password string and validates the stored key. CheckKey and GetDays apply the
 * same two acceptance tests under the shared LIC_PASS secret.
 */
namespace BrideZo
{
	using System;
	using System.Linq;
	using System.Text;
	using System.IO;
	using System.Xml.Serialization;
	using System.Security.Cryptography;
	using System.Security.Policy;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Forms;

    public class Licensing {
        private const string LIC_FOLDER = "/BrideZo";
        private const string LIC_FILE = "/lic.dat";
        private const string LIC_PASS = "LICENSE_SECRET_PHRASE";
        private const bool enabled = false;

        internal bool IsReady() {
            return true;
        }

        /// <summary>
        /// Each call replaces any earlier license file, because FileMode.Create truncates it, so
        /// the start date is reset to now on every save.
        /// </summary>
        internal void SaveKey(string key) {
            LicenseInfo li = new LicenseInfo();
            li.Key = key;
            li.StartDate = System.DateTime.Now;
            DirectoryInfo di = new DirectoryInfo(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + LIC_FOLDER);
            if (!di.Exists)
                di.Create();
            string file = di.FullName + LIC_FILE;
            FileStream fs = new FileStream(file, FileMode.Create);
            BinaryWriter w = new BinaryWriter(fs, Encoding.UTF8);
            MemoryStream ms = new MemoryStream();
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(LicenseInfo));
                ser.Serialize(ms, li);
                // The XML bytes are turned into a UTF-8 string because Encrypt takes a string;
                // GetDays turns the decrypted string back into UTF-8 bytes before deserializing.
                byte[] byteData = ZCrypt.Encrypt(Encoding.UTF8.GetString(ms.ToArray()), "datafile");
                w.Write(byteData, 0, byteData.Length);
            }
            finally
            {
                ms.Dispose();
                w.Dispose();
                fs.Dispose();
            }
        }

        /// <summary>
        /// A key passes either when it is valid with its first feature flag set, or when it is
        /// valid, not expired, created before now, and its SetTime is at least its DaysLeft; every
        /// other case returns false.
        /// </summary>
        internal bool CheckKey(String key)
        {
            SKGL.Validate v = new SKGL.Validate();
            v.secretPhase = LIC_PASS;
            v.Key = key;
            if (v.IsValid && v.Features[0])
                return true;
            else if (v.IsValid && !v.IsExpired && v.CreationDate < System.DateTime.Now && v.SetTime >= v.DaysLeft)
                return true;
            return false;
        }

        /// <summary>
        /// Returns -1 when the stored key passes with its first feature flag, DaysLeft when it
        /// passes the time-based test, and 0 when the folder or file is missing, the key fails both
        /// tests, or any step throws.
        /// </summary>
        internal int GetDays()
        {
            DirectoryInfo di = new DirectoryInfo(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + LIC_FOLDER);
            if (di.Exists)
            {
                string file = di.FullName + LIC_FILE;
                if (File.Exists(file))
                {
                    FileStream fs = new FileStream(file, FileMode.Open);
                    BinaryReader br = new BinaryReader(fs);
                    try
                    {
                        byte[] byteData = br.ReadBytes((int)br.BaseStream.Length);
                        string decryptString = ZCrypt.Decrypt(byteData, "datafile");

                        LicenseInfo li;
                        MemoryStream w = new MemoryStream(Encoding.UTF8.GetBytes(decryptString));
                        XmlSerializer ser = new XmlSerializer(typeof(LicenseInfo));
                        li = (LicenseInfo)ser.Deserialize(w);

                        if (li != null)
                        {
                            SKGL.Validate v = new SKGL.Validate();
                            v.secretPhase = LIC_PASS;
                            v.Key = li.Key;
                            if (v.IsValid && v.Features[0])
                                return -1;
                            else if (v.IsValid && !v.IsExpired && v.CreationDate < System.DateTime.Now && v.SetTime >= v.DaysLeft)
                                return v.DaysLeft;
                                
                        }
                    }
                    catch (Exception e)
                    {
                    }
                    finally
                    {
                        br.Dispose();
                        fs.Dispose();
                    }
                }
            }

            return 0;
        }
    }
}
