namespace FenraVan.Tests;

public sealed class RuleTests
{
    private static readonly ReleaseManifest Manifest = new()
    {
        Version = "1.2", Base = new() { Version = "1.0" },
        Patches = { new() { Version = "1.1" }, new() { Version = "1.2" } }
    };

    [Theory]
    [InlineData(false, "", "1.0 1.1 1.2")]
    [InlineData(true, "1.2", "")]
    [InlineData(true, "1.1", "1.2")]
    [InlineData(true, "0.9", "1.1 1.2")]
    public void PackagesForPicksWhatTheFolderLacks(bool hasInstallation, string installed, string expected) =>
        Assert.Equal(expected, string.Join(" ", Manifest.PackagesFor(hasInstallation, installed).Select(p => p.Version)));

    [Fact]
    public void PackagesForWithoutBaseOffersEveryPatch() =>
        Assert.Equal(new[] { "1.1", "1.2" }, new ReleaseManifest { Version = "1.2", Patches = Manifest.Patches }.PackagesFor(false, "").Select(p => p.Version));

    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("data/../../outside.txt")]
    public void PackagePathsRejectsNamesOutsideTheRoot(string entry) =>
        Assert.Throws<InvalidDataException>(() => PackagePaths.Target(Path.GetTempPath(), entry));

    [Fact]
    public void CleanupRemovesTheOldLauncherButNotTheRunningOne()
    {
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var launcher = Path.Combine(root, "Launcher.exe");
        File.WriteAllText(launcher, "old");
        LegacyLauncherCleanup.TryRemove(root, launcher);
        Assert.True(File.Exists(launcher));
        LegacyLauncherCleanup.TryRemove(root, Path.Combine(root, "OmicronPatcher.exe"));
        Assert.False(File.Exists(launcher));
        Directory.Delete(root, true);
    }
}
