namespace FenraVan;

internal static class LegacyLauncherCleanup
{
    public static void TryRemove(string root, string executablePath)
    {
        var launcher = Path.GetFullPath(Path.Combine(root, "Launcher.exe"));
        if (!File.Exists(launcher) || string.Equals(launcher, Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase)) return;
        // A locked or read-only launcher is left for a later run; it must not fail the update.
        try { File.Delete(launcher); } catch { }
    }
}
