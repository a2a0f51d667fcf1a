using System;
using System.IO;
using System.Linq;

namespace TerminalInstallClient
{
    public class CommonTools
    {
        /// <summary>
        /// Replaces the characters that can't stand in a file or folder name with '_'.
        /// </summary>
        public static string FixFileName(string fileName)
        {
            var invalidChars = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            return string.Join("_", (fileName ?? string.Empty).Trim().Split(invalidChars));
        }

        /// <summary>
        /// Joins the non-empty parts with the separator.
        /// </summary>
        public static string JoinString(string first, string second, string separator)
        {
            return string.Join(separator, new[] { first, second }.Where(s => !string.IsNullOrEmpty(s)));
        }
    }
}
