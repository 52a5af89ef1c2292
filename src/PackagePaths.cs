namespace FenraVan;

internal static class PackagePaths
{
    public static string Target(string rootFull, string entryName)
    {
        var root = rootFull.EndsWith(Path.DirectorySeparatorChar.ToString()) ? rootFull : rootFull + Path.DirectorySeparatorChar;
        if (string.IsNullOrEmpty(entryName) || Path.IsPathRooted(entryName)) throw new InvalidDataException("Invalid path in package: " + entryName);
        var target = Path.GetFullPath(Path.Combine(root, entryName));
        if (!target.StartsWith(root, StringComparison.Ordinal)) throw new InvalidDataException("Path escapes the game folder: " + entryName);
        return target;
    }
}
