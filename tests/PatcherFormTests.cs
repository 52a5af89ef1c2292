using System.Drawing;
using System.Windows.Forms;

namespace FenraVan.Tests;

public sealed class PatcherFormTests : IDisposable
{
    private readonly string _game = Path.Combine(Path.GetTempPath(), "omicron-test-" + Guid.NewGuid().ToString("N"));
    private readonly ReleaseServer _server = new();

    public PatcherFormTests()
    {
        // No message loop runs here, so the form's awaits must not be posted to one.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        Directory.CreateDirectory(_game);
    }

    private string Read(string name) => File.ReadAllText(Path.Combine(_game, name));

    private Task UpdateAsync(string baseUrl)
    {
        File.WriteAllText(Path.Combine(_game, "patcher-config.json"), "{\"base_url\": \"" + baseUrl + "\"}");
        return new PatcherForm(testRoot: _game).TestUpdateAsync();
    }

    [Fact]
    public async Task UpdateInstallsBaseThenPatchesAndRecordsTheVersion()
    {
        var full = _server.Add("1.0", ReleaseServer.Zip("Omicron.exe", "game", "data/world.txt", "old"));
        var patch = _server.Add("1.1", ReleaseServer.Zip("data/world.txt", "new"));
        _server.Publish(new() { Version = "1.1", Base = full, Patches = { patch } });
        await UpdateAsync(_server.BaseUrl);
        Assert.Equal("game", Read("Omicron.exe"));
        Assert.Equal("new", Read("data/world.txt"));
        Assert.Equal("1.1", Read(".patch-version"));
    }

    [Theory]
    [InlineData("checksum")]
    [InlineData("escape")]
    public async Task FaultyPackageLeavesTheGameFolderUntouched(string fault)
    {
        File.WriteAllText(Path.Combine(_game, "Omicron.exe"), "game");
        File.WriteAllText(Path.Combine(_game, ".patch-version"), "1.0");
        var patch = _server.Add("1.1", ReleaseServer.Zip("data.txt", "new", fault == "escape" ? "../" + Path.GetFileName(_game) + ".txt" : "more.txt", "x"));
        if (fault == "checksum") patch.ArchiveSha256 = new string('0', 64);
        _server.Publish(new() { Version = "1.1", Patches = { patch } });
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateAsync(_server.BaseUrl));
        Assert.Equal("1.0", Read(".patch-version"));
        Assert.False(File.Exists(Path.Combine(_game, "data.txt")));
        Assert.False(File.Exists(_game + ".txt"));
    }

    [Fact]
    public async Task CheckWithNoServerLoadsNoManifest()
    {
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateAsync($"http://127.0.0.1:{ReleaseServer.FreePort()}/"));
        Assert.Equal("Test manifest did not load.", error.Message);
    }

    [Fact]
    public void PreviewWritesThePngAtTheWindowSize()
    {
        var png = Path.Combine(_game, "preview.png");
        using (var form = new PatcherForm(preview: true)) form.RenderPreview(png);
        using var image = new Bitmap(png);
        Assert.Equal(new Size(840, 450), image.Size);
    }

    public void Dispose() { _server.Dispose(); Directory.Delete(_game, true); }
}
