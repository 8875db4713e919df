/*
 * Searches the local machine's uninstall registry entries, 64-bit view first and then 32-bit, for
 * a subkey whose DisplayName equals the given name, and gives back its DisplayVersion.
 */
using Microsoft.Win32;

namespace dmslib
{
    public static class ReadInstalledProgramInfo
    {
        private const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Looks the program up by its DisplayName in Windows' uninstall keys and gives its DisplayVersion.
        /// </summary>
        public static bool ReadVersion(string programName, out string version)
        {
            version = "";
            // The 32-bit view also holds entries of 32-bit programs; the first match wins, so a
            // 64-bit entry is found first.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // An error while reading one view abandons that view and moves on to the next.
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var uninstall = baseKey.OpenSubKey(UNINSTALL_KEY))
                    {
                        if (uninstall == null)
                            continue;
                        foreach (string name in uninstall.GetSubKeyNames())
                        {
                            using (var key = uninstall.OpenSubKey(name))
                            {
                                // Exact, case-sensitive match; a DisplayName that is not a string
                                // never matches.
                                if (key != null && (key.GetValue("DisplayName") as string) == programName)
                                {
                                    // A match without DisplayVersion still returns true, with an
                                    // empty version.
                                    version = key.GetValue("DisplayVersion") as string ?? "";
                                    return true;
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            return false;
        }
    }
}
