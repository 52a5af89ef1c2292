namespace FenraVan;

internal sealed class ReleaseManifest
{
    public string Version { get; set; } = "";
    public ReleasePackage? Base { get; set; }
    public List<ReleasePackage> Patches { get; set; } = new();

    // A fresh folder needs the base and every patch; an installation needs only the patches after
    // its recorded version, or all of them when that version is not one the manifest lists.
    public IReadOnlyList<ReleasePackage> PackagesFor(bool hasInstallation, string installed)
    {
        if (!hasInstallation) return (Base is null ? Patches : Patches.Prepend(Base)).ToList();
        if (installed == Version) return Array.Empty<ReleasePackage>();
        return Patches.Skip(Patches.FindIndex(p => p.Version == installed) + 1).ToList();
    }
}
