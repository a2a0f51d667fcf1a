/*
 * Turns div-wrapped text into plain lines: opening tags are removed and closing tags become
 * newlines.
 */
using System;

namespace TerminalInstallClient
{
    public class Tools
    {
        public static string ClearHtml(string s)
        {
            s = s.Replace("<div>", "");
            // For example, "<div>a</div><div>b</div>" becomes "a", newline, "b", newline.
            s = s.Replace("</div>", Environment.NewLine);
            return s;
        }
    }
}
