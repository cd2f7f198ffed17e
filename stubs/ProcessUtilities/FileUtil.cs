// Stand-in for ProcessUtilities (the maker's process helper library, not served by any registry):
// find a running program by name and start a program.
using System.Diagnostics;

namespace ProcessUtilities
{
    public static class FileUtil
    {
        /// <summary>A running process named <paramref name="name"/> (".exe" may be given or left out), or null.</summary>
        public static Process GetProcess(string name)
        {
            var processName = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
            var processes = Process.GetProcessesByName(processName);
            foreach (var other in processes.Skip(1))
            {
                other.Dispose();
            }

            return processes.FirstOrDefault();
        }

        /// <summary>
        /// Starts <paramref name="executable"/> with <paramref name="arguments"/> in <paramref name="workingDirectory"/>,
        /// or, when that is null, in the executable's own folder.
        /// </summary>
        public static Process StartProcess(string executable, string arguments, string workingDirectory)
        {
            var startInfo = new ProcessStartInfo(executable, arguments ?? "")
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(executable) ?? ""
            };
            return Process.Start(startInfo);
        }
    }
}
