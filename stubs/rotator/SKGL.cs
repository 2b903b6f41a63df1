// Stand-in for the serial-key library SKGL, which no package serves. It has the members that
// Licensing calls and never reports a key valid: the licence check stays in force.
using System;

namespace SKGL
{
    public class Validate
    {
        public string secretPhase { get; set; }
        public string Key { get; set; }
        public bool IsValid { get { return false; } }
        public bool[] Features { get { return new bool[8]; } }
        public bool IsExpired { get { return true; } }
        public DateTime CreationDate { get { return DateTime.MaxValue; } }
        public int SetTime { get { return 0; } }
        public int DaysLeft { get { return 0; } }
    }
}
