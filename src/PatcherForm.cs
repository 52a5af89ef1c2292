/*
 * A borderless Windows Forms launcher window that updates a game client in place and then starts
 * it. When the form is shown, CheckAsync reads an optional local config, downloads a release
 * manifest and compares it with the local version marker to fill _pending. InstallAsync then runs
 * each pending package in order through InstallPackageAsync, which downloads, size-checks,
 * hash-checks and extracts it into _root. The fields _manifest, _pending, _config and _busy carry
 * state between these steps, and SetBusy decides which buttons are usable.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace FenraVan;

internal sealed class PatcherForm : Form
{
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    /// <summary>
    /// Used with ReleaseCapture in the MouseDown handler, so that dragging anywhere on the window
    /// moves it even though it has no title bar.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hwnd, int msg, nint wparam, nint lparam);
    private readonly Label _title = new()
    {
        Text = "OMICRON", AutoSize = false,
        Font = new Font("Georgia", 32, FontStyle.Bold),
        ForeColor = Color.FromArgb(232, 207, 151), BackColor = Color.Transparent
    };
    private readonly Label _subtitle = new()
    {
        Text = "ACT I  /  AZRAEL", AutoSize = false,
        Font = new Font("Segoe UI", 10, FontStyle.Bold),
        ForeColor = Color.FromArgb(153, 126, 78), BackColor = Color.Transparent
    };
    private readonly Label _status = new() { Text = "Checking for updates...", AutoSize = false, ForeColor = Color.Gainsboro, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft };
    private readonly OmicronProgress _progress = new() { Minimum = 0, Maximum = 100 };
    private readonly OmicronButton _update = new() { Text = "UPDATE CLIENT", Enabled = false };
    private readonly OmicronButton _play = new() { Text = "ENTER OMICRON", Enabled = false };
    private readonly OmicronButton _close = new() { Text = "×" };
    private readonly OmicronButton _minimize = new() { Text = "−" };
    private readonly Bitmap _hero = ThemeAssets.Bitmap("assets.azrael.png");
    private readonly Bitmap _emblem = ThemeAssets.Bitmap("assets.omicron.png");
    /// <summary>
    /// The hero art is placed at the top of the window, so it extends above the rounded panel,
    /// which starts at y 86; the window shape built in the constructor includes its opaque pixels.
    /// </summary>
    private readonly Rectangle _heroBounds = new(510, 0, 300, 415);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromHours(8) };
    private string _root;
    /// <summary>
    /// Replaced by the contents of patcher-config.json in CheckAsync when that file exists;
    /// otherwise the defaults of PatcherConfig apply.
    /// </summary>
    private PatcherConfig _config = new();
    private bool _busy;
    private ReleaseManifest? _manifest;
    /// <summary>
    /// Packages still to install, in the order they are applied; set by CheckAsync and cleared
    /// after a full successful install. SetBusy and the Update button depend on its count.
    /// </summary>
    private IReadOnlyList<ReleasePackage> _pending = Array.Empty<ReleasePackage>();

    public PatcherForm(bool preview = false, string? testRoot = null)
    {
        // testRoot lets TestUpdateAsync install into a chosen folder instead of the launcher's own
        // directory.
        _root = testRoot is null ? AppContext.BaseDirectory : Path.GetFullPath(testRoot);
        Text = "Omicron — Act I"; ClientSize = new Size(840, 450); StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(24, 23, 22); FormBorderStyle = FormBorderStyle.None;
        DoubleBuffered = true; AutoScaleMode = AutoScaleMode.None; MaximizeBox = false; Icon = ThemeAssets.Icon();
        _title.SetBounds(125, 123, 380, 59); _subtitle.SetBounds(129, 182, 380, 23);
        _status.SetBounds(65, 223, 420, 55); _progress.SetBounds(65, 293, 425, 20);
        _update.SetBounds(65, 342, 202, 46); _play.SetBounds(285, 342, 205, 46);
        _minimize.SetBounds(744, 98, 31, 26); _close.SetBounds(780, 98, 31, 26);
        Controls.AddRange(new Control[] { _title, _subtitle, _status, _progress, _update, _play, _close, _minimize });
        _close.Click += (_, _) => Close();
        _minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        // While packages are being written, closing the window is refused, so an extraction is not
        // cut off midway.
        FormClosing += (_, e) =>
        {
            if (_busy) { e.Cancel = true; _status.Text = "Please wait for the current update to finish."; }
        };
        // 0xA1 is the Win32 non-client left-button-down message and 2 is the caption hit-test
        // code, so Windows treats the click as a drag on the title bar.
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); } };
        using var regionPath = ThemeAssets.Round(new Rectangle(16, 86, 808, 350), 18);
        var shape = new Region(regionPath);
        // The window shape is the rounded panel plus every opaque pixel of the hero image at its
        // drawn size. Each row is split into runs of pixels with alpha of at least 128, and each
        // run becomes a one-pixel-high rectangle. For example, a row with alphas 0, 200, 200, 50
        // gives start 1 and end 3, so a 2-pixel strip at _heroBounds.X + 1.
        using var alphaMask = new Bitmap(_hero, _heroBounds.Size);
        for (var y = 0; y < alphaMask.Height; y++)
        {
            for (var x = 0; x < alphaMask.Width;)
            {
                while (x < alphaMask.Width && alphaMask.GetPixel(x, y).A < 128) x++;
                var start = x;
                while (x < alphaMask.Width && alphaMask.GetPixel(x, y).A >= 128) x++;
                if (x > start) shape.Union(new Rectangle(_heroBounds.X + start, _heroBounds.Y + y, x - start, 1));
            }
        }
        Region = shape;
        _update.Click += async (_, _) => await InstallAsync();
        _play.Click += (_, _) => LaunchGame();
        // In preview mode no network check runs, and RenderPreview sets the control state itself.
        if (!preview) Shown += async (_, _) => await CheckAsync();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var path = ThemeAssets.Round(new Rectangle(16, 86, 808, 350), 18);
        using var bg = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(16, 86, 808, 350), Color.FromArgb(35, 32, 29), Color.FromArgb(14, 15, 17), 90);
        using var border = new Pen(Color.FromArgb(131, 106, 67), 1.5F);
        using var line = new Pen(Color.FromArgb(56, 49, 39), 1F);
        using var small = new Font("Segoe UI", 8); using var muted = new SolidBrush(Color.FromArgb(121, 115, 105));
        g.FillPath(bg, path); g.DrawPath(border, path); g.DrawLine(line, 45, 211, 487, 211);
        g.DrawImage(_emblem, new Rectangle(65, 126, 48, 48));
        g.DrawImage(_hero, _heroBounds);
        g.DrawString("OMICRON  •  ACT I", small, muted, 65, 407);
    }

    /// <summary>
    /// Captures the window as a PNG. It fills the status and progress with fixed values, shows the
    /// form off-screen so it lays out and paints, then copies the capture through a clip of the
    /// window Region onto a grey background. The result has the same outline as the real shaped
    /// window.
    /// </summary>
    public void RenderPreview(string path)
    {
        _status.Text = "Client is up to date. Your journey continues.";
        _progress.Value = 100;
        _update.Enabled = true;
        _play.Enabled = true;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(-32000, -32000);
        Show();
        PerformLayout();
        using var bitmap = new Bitmap(Width, Height);
        DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
        using var output = new Bitmap(Width, Height);
        using (var g = Graphics.FromImage(output))
        {
            g.Clear(Color.FromArgb(67, 70, 75));
            // The Region is cloned because SetClip is given a region that is disposed with the
            // using, while the form keeps its own.
            using var shape = (Region ?? throw new InvalidOperationException("Window shape is missing.")).Clone();
            g.SetClip(shape, System.Drawing.Drawing2D.CombineMode.Replace);
            g.DrawImageUnscaled(bitmap, 0, 0);
        }
        output.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        Hide();
    }

    private async Task CheckAsync()
    {
        try
        {
            var configPath = Path.Combine(_root, "patcher-config.json");
            if (File.Exists(configPath))
                _config = JsonSerializer.Deserialize<PatcherConfig>(File.ReadAllText(configPath), JsonOptions()) ?? new PatcherConfig();

            // EnsureSlash matters here. Without a trailing slash, relative resolution replaces the
            // last segment of the base, so a base ending in /game would lose that folder.
            var manifestUri = new Uri(new Uri(EnsureSlash(_config.BaseUrl)), "patch-data/latest.json").ToString();
            // Asks caches to revalidate, so a newly published manifest is seen straight away.
            using var request = new HttpRequestMessage(HttpMethod.Get, manifestUri) { Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true } } };
            using var response = await _http.SendAsync(request); response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync();
            _manifest = JsonSerializer.Deserialize<ReleaseManifest>(json, JsonOptions()) ?? throw new InvalidDataException("The release manifest is empty.");
            // An empty string stands for no recorded version; PackagesFor gets both this and
            // whether the game executable exists.
            var installed = File.Exists(Path.Combine(_root, ".patch-version")) ? File.ReadAllText(Path.Combine(_root, ".patch-version")).Trim() : "";
            var hasInstallation = File.Exists(Path.Combine(_root, _config.GameExecutable));
            _pending = _manifest.PackagesFor(hasInstallation, installed);
            var current = hasInstallation && _pending.Count == 0;
            _update.Enabled = !current; _play.Enabled = current;
            if (current)
            {
                LegacyLauncherCleanup.TryRemove(_root, Application.ExecutablePath);
                _status.Text = "Client is up to date (" + _manifest.Version + ").";
            }
            else if (!hasInstallation && _manifest.Base is not null)
                _status.Text = $"New installation: full client + {_manifest.Patches.Count} updates ({FormatBytes(_pending.Sum(p => p.ArchiveSize))}).";
            else
                _status.Text = $"{_pending.Count} updates available ({FormatBytes(_pending.Sum(p => p.ArchiveSize))}).";
        }
        catch (Exception ex) { _status.Text = "Update server unavailable: " + ex.Message; _update.Enabled = true; }
    }

    /// <summary>
    /// Runs the same check and install sequence as the UI, without the busy state, the running-game
    /// check or the error dialogs, so exceptions reach the caller.
    /// </summary>
    internal async Task TestUpdateAsync()
    {
        await CheckAsync();
        if (_manifest is null) throw new InvalidDataException("Test manifest did not load.");
        for (var index = 0; index < _pending.Count; index++)
            await InstallPackageAsync(_pending[index], index + 1, _pending.Count);
    }

    private async Task InstallAsync()
    {
        if (_manifest is null) { await CheckAsync(); if (_manifest is null) return; }
        // Nothing pending means the data may be stale, so it only rechecks rather than installing.
        if (_pending.Count == 0) { await CheckAsync(); return; }
        // The running-game check uses the executable name without its extension, since process
        // names have no extension.
        if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_config.GameExecutable)).Any(p => !p.HasExited))
        { MessageBox.Show(this, "Please close the game before updating.", "Omicron", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        SetBusy(true);
        try
        {
            for (var index = 0; index < _pending.Count; index++)
                await InstallPackageAsync(_pending[index], index + 1, _pending.Count);
            _status.Text = "Client is up to date (" + _manifest.Version + ")."; _progress.Value = 100; _play.Enabled = File.Exists(Path.Combine(_root, _config.GameExecutable)); _pending = Array.Empty<ReleasePackage>();
            LegacyLauncherCleanup.TryRemove(_root, Application.ExecutablePath);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Update failed", MessageBoxButtons.OK, MessageBoxIcon.Error); _status.Text = "Update failed. You can try again."; }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Packages are installed one at a time. The version marker is written only after a package has
    /// been fully extracted, so after a failure the next check starts from the last package that
    /// completed.
    /// </summary>
    private async Task InstallPackageAsync(ReleasePackage package, int number, int count)
    {
        if (string.IsNullOrWhiteSpace(package.ArchiveUrl) || string.IsNullOrWhiteSpace(package.ArchiveSha256))
            throw new InvalidDataException("Incomplete package manifest: " + package.Version);
        var archive = Path.Combine(Path.GetTempPath(), "Omicron-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            // The leading slash is trimmed so the archive path resolves under the base folder and
            // not from the host root.
            var requestUri = new Uri(new Uri(EnsureSlash(_config.BaseUrl)), package.ArchiveUrl.TrimStart('/'));
            _status.Text = $"Downloading package {number}/{count} ({package.Version})…";
            // ResponseHeadersRead streams the body in 1 MiB chunks instead of buffering the whole
            // archive in memory.
            using var response = await _http.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // If the server sends no Content-Length, the manifest size is used for progress. For
            // example, 512 MiB read of 2048 MiB gives 25.
            var total = response.Content.Headers.ContentLength ?? package.ArchiveSize;
            using (var source = await response.Content.ReadAsStreamAsync())
            using (var destination = new FileStream(archive, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true))
            {
                var buffer = new byte[1 << 20]; long downloaded = 0; int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                { await destination.WriteAsync(buffer, 0, read); downloaded += read; _progress.Value = total > 0 ? (int)Math.Min(100, downloaded * 100 / total) : 0; _status.Text = $"Package {number}/{count}: {FormatBytes(downloaded)} / {FormatBytes(total)} ({package.Version})"; }
            }
            // A size of 0 in the manifest skips this check; the SHA-256 check below still applies.
            if (package.ArchiveSize > 0 && new FileInfo(archive).Length != package.ArchiveSize)
                throw new InvalidDataException("Package size mismatch: " + package.Version);
            _status.Text = $"Verifying package {number}/{count} ({package.Version})…";
            using (var stream = File.OpenRead(archive))
            {
                // Lowercase hex without dashes, compared ignoring case, so the manifest may use
                // either case.
                var hash = BitConverter.ToString(SHA256.Create().ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (!hash.Equals(package.ArchiveSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package checksum mismatch: " + package.Version);
            }
            _status.Text = $"Installing package {number}/{count} ({package.Version})…";
            _progress.Value = 0;
            using var zip = ZipFile.OpenRead(archive);
            var rootFull = Path.GetFullPath(_root);
            // All targets are computed before anything is written, so a package that maps two
            // entries to the same file (ignoring case) is rejected with no files changed.
            var paths = zip.Entries.Select(e => PackagePaths.Target(rootFull, e.FullName)).ToArray();
            if (paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Length)
                throw new InvalidDataException("Duplicate path in package.");
            for (var index = 0; index < zip.Entries.Count; index++)
            {
                var entry = zip.Entries[index]; var target = paths[index];
                // Entries with an empty Name are directory entries, whose full names end in a
                // slash.
                if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // A package file that maps onto the running launcher's own executable is
                    // skipped and not overwritten.
                    if (!string.Equals(target, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                        entry.ExtractToFile(target, true);
                }
                _progress.Value = (index + 1) * 100 / Math.Max(1, zip.Entries.Count);
                // Extraction runs on the UI thread, so yielding every 25 entries lets the window
                // repaint the progress bar.
                if (index % 25 == 0) await Task.Yield();
            }
            File.WriteAllText(Path.Combine(_root, ".patch-version"), package.Version);
        }
        finally { try { if (File.Exists(archive)) File.Delete(archive); } catch { } }
    }

    private void LaunchGame()
    {
        var path = Path.Combine(_root, _config.GameExecutable);
        if (!File.Exists(path)) { MessageBox.Show("Game executable not found: " + _config.GameExecutable); return; }
        Process.Start(new ProcessStartInfo(path) { WorkingDirectory = _root, UseShellExecute = true });
        // The launcher closes once the game process has been started.
        Close();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _close.Enabled = !busy;
        _update.Enabled = !busy && _pending.Count > 0;
        // Play needs both that no packages are pending and that the executable is on disk.
        _play.Enabled = !busy && _pending.Count == 0 && File.Exists(Path.Combine(_root, _config.GameExecutable));
        UseWaitCursor = busy;
    }

    /// <summary>
    /// Snake-case naming maps a property such as BaseUrl to the JSON key base_url.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() => new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static string EnsureSlash(string s) => s.EndsWith("/") ? s : s + "/";

    /// <summary>
    /// Values under 1 MiB are shown in KB, even below 1 KB. For example, 1536 gives "1.5 KB",
    /// 5242880 gives "5.0 MB", and GB uses two decimals.
    /// </summary>
    private static string FormatBytes(long value) => value < 1024 * 1024 ? $"{value / 1024.0:0.0} KB" :
        value < 1024 * 1024 * 1024 ? $"{value / 1048576.0:0.0} MB" : $"{value / 1073741824.0:0.00} GB";
}
