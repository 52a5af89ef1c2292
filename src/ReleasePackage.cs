namespace FenraVan;

internal sealed class ReleasePackage
{
    public string Version { get; set; } = "";
    public string ArchiveUrl { get; set; } = "";
    public string ArchiveSha256 { get; set; } = "";
    public long ArchiveSize { get; set; }
}
