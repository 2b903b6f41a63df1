/*
 * Stores two program preferences as XML in a BrideZo folder under the user's application-data
 * directory. SaveInfo creates that folder when needed and writes the current object. GetInfo reads
 * the file back. When the folder or file is missing, or deserialization throws, GetInfo returns a
 * new object filled by SetValuesToDefault.
 */
using System;
using System.Xml.Serialization;
using System.IO;

namespace BrideZo
{
    [Serializable]
    public class BrideZoProgramSettings
    {
        /// <summary>
        /// Both constants begin with a slash because they are joined to the application-data path
        /// by plain string concatenation.
        /// </summary>
        public const string SETTINGS_FOLDER = "/BrideZo";
        public const string SETTINGS_FILE = "/Preferences.dat";

        public bool OpenFolderAfterWork { get; set; }
        public string PreviewBackground { get; set; }

        public void SaveInfo()
        {
            DirectoryInfo di = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + SETTINGS_FOLDER);
            if (!di.Exists)
                di.Create();

            string path = di.FullName + SETTINGS_FILE;
            // StreamWriter creates or overwrites the file, so each save replaces the whole
            // previous contents.
            using (StreamWriter writer = new StreamWriter(path))
            {
                // XmlSerializer writes the public read/write properties, so only
                // OpenFolderAfterWork and PreviewBackground end up in the file.
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(BrideZoProgramSettings));
                xmlSerializer.Serialize(writer, this);
            }
        }

        public static BrideZoProgramSettings GetInfo()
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
                            XmlSerializer xmlDeserializer = new XmlSerializer(typeof(BrideZoProgramSettings));
                            BrideZoProgramSettings stng = (BrideZoProgramSettings)xmlDeserializer.Deserialize(reader);
                            return stng;
                        }
                        catch{ }
                    }
                }
            }

            // Reached when the folder or the file is absent, or when deserialization failed.
            BrideZoProgramSettings newStng = new BrideZoProgramSettings();
            newStng.SetValuesToDefault();
            return newStng;
        }

        public void SetValuesToDefault()
        {
            OpenFolderAfterWork = true;
            PreviewBackground = "default";
        }




    }
}
