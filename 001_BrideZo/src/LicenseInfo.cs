/*
 * Holds a license key and start date in a serializable class.
 */
using System;

namespace BrideZo
{
    [Serializable()]
    public class LicenseInfo
    {
        public string Key { get; set; }
        public DateTime StartDate { get; set; }
    }
}
