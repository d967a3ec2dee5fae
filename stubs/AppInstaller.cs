/*
 * Stand-in for the USB protection tool's Windows installer integration (copying the program under
 * LocalAppData, the autostart entry, the Explorer "Scan with" menu, uninstalling). That is the job of
 * a Windows host; here nothing is installed, so both integrations read as off and install/uninstall
 * change nothing. The window's install and uninstall buttons stay hidden in the suite.
 */
namespace UsbGuard
{
    public static class AppInstaller
    {
        public sealed class UninstallCheck
        {
            public int QuarantinedFileCount;
        }

        public static string InstalledExePath => "";

        public static bool IsAutoStartEnabled() { return false; }

        public static bool IsExplorerMenuEnabled() { return false; }

        public static void InstallToLocalAppData(string exePath, bool autoStart, bool explorerMenu, bool desktopShortcut) { }

        /// <summary>Counts what the uninstall prompt must ask about: the files still in the vault.</summary>
        public static UninstallCheck CheckBeforeUninstall(QuarantineVault vault)
        {
            return new UninstallCheck { QuarantinedFileCount = vault == null ? 0 : vault.Count };
        }

        public static void Uninstall(UninstallMode mode) { }
    }
}
