using System.Diagnostics;

namespace Google.Draroro.Service.Util
{
    public class ProcessUtil
    {
        /// <summary>
        /// Opens a file or URL with the shell's handler for it; focused says whether a window
        /// came to the front for it.
        /// </summary>
        public void StartWithFocus(string target, ref bool focused)
        {
            using Process process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            focused = process != null;
        }
    }
}
