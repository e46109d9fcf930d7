using System;
namespace UtilityDrone
{
    // A node of the drone's upgrade tree.
    internal sealed class Upgrade
    {
        public int Id, Price;
        public string Name = "", Summary = "";
        public int Levels = 1;
        /// <summary>
        /// Arrays start empty, not null, so they can be iterated without null checks.
        /// </summary>
        public int[] Requires = Array.Empty<int>();     // ids that must be owned first
        public int[] RequiresAny = Array.Empty<int>();  // ids of which at least one must be owned
        public int RequireLevel = 1;       // of those, how many levels they need
        public int[] Excludes = Array.Empty<int>();     // ids that may not be
        public bool Combined;
        public int Column, Row;            // grid position
        /// <summary>
        /// Defaults to an empty string for any argument.
        /// </summary>
        public Func<int, string> Effect = _ => "";
    }
}
