/*
 * Holds one project's options as a flat set of public read/write properties and stores them as
 * XML. SaveInfo writes the object to a settings file inside SourceDirectory. The static GetInfo
 * reads that file back from a folder it is given, so a round trip passes GetInfo the same
 * directory that SourceDirectory held when the file was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace BrideZo
{
    [Serializable()]
    public class BrideZoSettings
    {
        /// <summary>
        /// Starts with a slash because it is appended directly to DirectoryInfo.FullName, which has
        /// no trailing separator for a non-root folder; for example C:\shots becomes
        /// C:\shots/Settings.xml.
        /// </summary>
        public const string SETTINGS_FILE = "/Settings.xml";
        private string sourceDir;
        private string outputDir;
        private string watermark;
        private int outputSize;
        private double rotSpeed;
        private bool triSixtymode;
        private bool reverseMode;
        private bool autoplayMode;
        private bool inertiaMode;
        private bool easingMode;
        private bool showHandCursor;
        private bool playOnHover;
        private int quality;
        private double bright;
        private double cont;
        private double red;
        private double green;
        private double blue;
        private double gamma;
        private List<HotspotFrameInfo> hotspotInfos;

        public string SourceDirectory
        {
            get { return sourceDir; }
            set { sourceDir = value; }
        }

        public string OutputDirectory
        {
            get { return outputDir; }
            set { outputDir = value; }
        }

        public string Watermark
        {
            get { return watermark; }
            set { watermark = value; }
        }

        public int OutputSize
        {
            get { return outputSize; }
            set { outputSize = value; }
        }

        public double RotateSpeed
        {
            get { return rotSpeed; }
            set { rotSpeed = value; }
        }

        public bool Is360Mode
        {
            get { return triSixtymode; }
            set { triSixtymode = value; }
        }

        public bool Reverse
        {
            get { return reverseMode; }
            set { reverseMode = value; }
        }

        public bool Autoplay
        {
            get { return autoplayMode; }
            set { autoplayMode = value; }
        }

        public bool Inertia
        {
            get { return inertiaMode; }
            set { inertiaMode = value; }
        }

        public bool Easing
        {
            get { return easingMode; }
            set { easingMode = value; }
        }

        public bool HandCursor
        {
            get { return showHandCursor; }
            set { showHandCursor = value; }
        }

        public bool ToolbarHover
        {
            get { return playOnHover; }
            set { playOnHover = value; }
        }

        public int Quality
        {
            get { return quality; }
            set { quality = value; }
        }

        public double Brightness
        {
            get { return bright; }
            set { bright = value; }
        }

        public double Contrast
        {
            get { return cont; }
            set { cont = value; }
        }

        public double Red
        {
            get { return red; }
            set { red = value; }
        }

        public double Green
        {
            get { return green; }
            set { green = value; }
        }

        public double Blue
        {
            get { return blue; }
            set { blue = value; }
        }

        public double Gamma
        {
            get { return gamma; }
            set { gamma = value; }
        }

        /// <summary>
        /// XmlSerializer writes this list as a nested element and omits it when null, so after
        /// GetInfo it may be null rather than empty.
        /// </summary>
        public List<HotspotFrameInfo> HotspotInfos
        {
            get { return hotspotInfos; }
            set { hotspotInfos = value; }
        }
        
        /// <summary>
        /// Creates SourceDirectory if it is missing, then serializes every public read/write
        /// property into Settings.xml there, replacing any existing file. Private fields and the
        /// constant are not written, so only state exposed through a property is kept.
        /// SourceDirectory must be non-null, or the DirectoryInfo constructor throws.
        /// </summary>
        public void SaveInfo()
        {
            DirectoryInfo dir = new DirectoryInfo(this.SourceDirectory);
            if (!dir.Exists)
                dir.Create();

            string settingsFile = dir.FullName + SETTINGS_FILE;
            using (StreamWriter writer = new StreamWriter(settingsFile))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(BrideZoSettings));
                xmlSerializer.Serialize(writer, this);
            }
        }

        /// <summary>
        /// Returns null when the folder or its Settings.xml is missing, and also when
        /// deserialization fails for any reason, because the catch swallows every exception;
        /// callers cannot tell these cases apart.
        /// </summary>
        public static BrideZoSettings GetInfo(string folderName)
        {
            DirectoryInfo dir = new DirectoryInfo(folderName);
            if (dir.Exists)
            {
                string settingsFile = dir.FullName + SETTINGS_FILE;
                if (File.Exists(settingsFile))
                {
                    StreamReader reader = new StreamReader(settingsFile);
                    using (reader)
                    {
                        try
                        {
                            XmlReaderSettings readerSettings = new XmlReaderSettings();
                            // Prohibit makes a document that contains a DTD throw, and a null
                            // resolver stops external resources from being fetched; either failure
                            // ends in the empty catch and yields null.
                            readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                            readerSettings.XmlResolver = null;
                            XmlSerializer xmlSerializer = new XmlSerializer(typeof(BrideZoSettings));
                            // Properties absent from the XML keep their defaults: zero for
                            // numbers, false for flags, null for strings and the list.
                            BrideZoSettings info = (BrideZoSettings)xmlSerializer.Deserialize(XmlReader.Create(reader, readerSettings));
                            return info;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return null;
        }
    }
}
