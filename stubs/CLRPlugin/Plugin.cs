// Stand-in for CLRPlugin.dll, the helper that the launcher embeds and calls through
// CLRPlugin.Plugin.RunAsDesktopUser (Program.CreateLowProcess) to start the game client with the
// desktop user's rights instead of the elevated launcher's. This machine has no such rights to
// drop, so the stand-in starts the program as the current user.
namespace CLRPlugin
{
    public static class Plugin
    {
        /// <summary>
        /// Starts an unquoted command line: the program is the first space-split prefix that is a
        /// file, as CreateProcess finds it, and the rest are its arguments.
        /// </summary>
        /// <returns>false when no prefix is a file.</returns>
        public static bool RunAsDesktopUser(string commandLine)
        {
            for (int i = commandLine.IndexOf(' '); ; i = commandLine.IndexOf(' ', i + 1))
            {
                string program = i < 0 ? commandLine : commandLine.Substring(0, i);
                if (System.IO.File.Exists(program))
                {
                    string arguments = i < 0 ? "" : commandLine.Substring(i + 1);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(program, arguments) { UseShellExecute = false });
                    return true;
                }
                if (i < 0)
                {
                    return false;
                }
            }
        }
    }
}
