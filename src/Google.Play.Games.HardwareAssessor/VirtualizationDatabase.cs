using System;
using System.Collections.Generic;
using System.IO;

namespace Google.Play.Games.HardwareAssessor
{
    /// <summary>
    /// The internal database of boards whose BIOS virtualization setting the service can turn on
    /// itself, read from virtualization_database.tsv.
    /// </summary>
    public static class VirtualizationDatabase
    {
        private static readonly Lazy<Dictionary<(string, string), string>> _entries =
            new Lazy<Dictionary<(string, string), string>>(Load);

        /// <summary>
        /// The firmware variable that holds the virtualization setting of the board
        /// ("manufacturer:model") in that BIOS version, or null where the database lacks them.
        /// </summary>
        public static string GetFirmwareVariable(string board, string biosVersion)
        {
            return _entries.Value.GetValueOrDefault((board, biosVersion));
        }

        private static Dictionary<(string, string), string> Load()
        {
            var entries = new Dictionary<(string, string), string>();
            using Stream stream = typeof(VirtualizationDatabase).Assembly
                .GetManifestResourceStream("virtualization_database.tsv");
            using var reader = new StreamReader(stream);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] fields = line.Split('\t');
                if (fields.Length == 3 && !line.StartsWith('#'))
                {
                    entries[(fields[0], fields[1])] = fields[2];
                }
            }

            return entries;
        }
    }
}
