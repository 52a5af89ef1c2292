namespace FenraVan;

internal sealed class PatcherConfig
{
    public string BaseUrl { get; set; } = "";
    public string GameExecutable { get; set; } = "Omicron.exe";
}
