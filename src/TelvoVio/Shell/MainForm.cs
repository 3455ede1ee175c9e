/*
 * Hosts the editor pages in WebView2 under a virtual host mapped to the app folder, and hands PDF
 * files to the page. Files from launch or from the pipe server are queued under a lock. They are
 * then copied into a per-window temp folder served under a second virtual host and posted to the
 * page as an "open-files" message carrying their URLs. Posting waits until the page reports
 * "ready", or until a 2.5-second fallback after navigation. The temp folder is deleted when the
 * form closes.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TelvoVio.Shell;

public sealed class MainForm : Form
{
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Written from both the UI thread and the pipe thread, so every access goes through _gate.
    /// </summary>
    private readonly List<string> _pendingOpen = new();
    private readonly object _gate = new();
    /// <summary>
    /// Set by the ready message or by the navigation fallback; it stops the fallback from flushing
    /// a second time.
    /// </summary>
    private bool _pageReady;
    /// <summary>
    /// Stays null until InitWebViewAsync runs, and flushing returns early while it is null.
    /// </summary>
    private string? _openMapDir;
    /// <summary>
    /// Cancelled on close to end the pipe listener loop.
    /// </summary>
    private CancellationTokenSource? _pipeCts;

    private const string AppHost = "app.local";
    private const string OpenHost = "velranex-open.local";

    public MainForm(IEnumerable<string> initialFiles)
    {
        Text = "TelvoVio";
        Width = 1600;
        Height = 900;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(800, 600);
        // If the executable's icon can't be read, the first bundled .ico is tried; any failure
        // leaves the default form icon.
        try
        {
            var iconFromExe = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (iconFromExe != null)
            {
                Icon = iconFromExe;
            }
            else
            {
                var iconPath = FindIconPath();
                if (iconPath != null)
                    Icon = Icon.ExtractAssociatedIcon(iconPath) ?? SystemIcons.Application;
            }
        }
        catch
        {
            /* branded icon optional */
        }
        Controls.Add(_web);

        lock (_gate)
        {
            // Launch files wait here until WebView2 and the page are set up.
            _pendingOpen.AddRange(initialFiles);
        }

        Load += async (_, _) => await InitWebViewAsync();
        FormClosed += (_, _) =>
        {
            _pipeCts?.Cancel();
            TryDeleteOpenMap();
        };
    }

    /// <summary>A .ico under bundled app assets.</summary>
    static string? FindIconPath()
    {
        var baseDir = AppContext.BaseDirectory;
        string[] candidates =
        [
            Path.Combine("app", "favicon.ico"),
            Path.Combine("app", "CCSPDF-Edit_PRO192.png"),
            "favicon.ico",
        ];
        foreach (var rel in candidates)
        {
            var p = Path.Combine(baseDir, rel);
            if (File.Exists(p) && p.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                return p;
        }

        return null;
    }

    /// <summary>
    /// Prefers an "app" folder beside the executable that holds index.html. Otherwise it walks 4 to
    /// 8 levels up from the base directory and takes the first folder with both index.html and a js
    /// folder; for example, up = 4 tries baseDir\..\..\..\..
    /// </summary>
    static string ResolveAppFolder()
    {
        var baseDir = AppContext.BaseDirectory;
        var beside = Path.Combine(baseDir, "app");
        if (File.Exists(Path.Combine(beside, "index.html")))
            return Path.GetFullPath(beside);

        // Dev fallback: opening Windows folder (package/installer/windows)
        for (var up = 4; up <= 8; up++)
        {
            var segments = Enumerable.Repeat("..", up).ToArray();
            var candidate = Path.GetFullPath(Path.Combine(new[] { baseDir }.Concat(segments).ToArray()));
            if (File.Exists(Path.Combine(candidate, "index.html")) &&
                Directory.Exists(Path.Combine(candidate, "js")))
            {
                return candidate;
            }
        }

        // This exception reaches the catch in InitWebViewAsync, which shows it and closes the
        // form.
        throw new DirectoryNotFoundException(
            "Could not find app\\index.html next to TelvoVio.exe.\n" +
            "Expected layout: TelvoVio.exe and app\\ folder side by side.\n" +
            "Run scripts\\build-windows.ps1 to create a full package.");
    }

    async Task InitWebViewAsync()
    {
        try
        {
            var appFolder = ResolveAppFolder();
            // A fresh GUID-named folder keeps each window's copied files apart from other
            // sessions.
            _openMapDir = Path.Combine(Path.GetTempPath(), "telvovio-open", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_openMapDir);

            var env = await CoreWebView2Environment.CreateAsync();
            await _web.EnsureCoreWebView2Async(env);

            var core = _web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = true;

            core.SetVirtualHostNameToFolderMapping(
                AppHost,
                appFolder,
                CoreWebView2HostResourceAccessKind.Allow);

            // The page fetches copied files through the OpenHost URLs built in
            // FlushPendingOpensAsync.
            core.SetVirtualHostNameToFolderMapping(
                OpenHost,
                _openMapDir,
                CoreWebView2HostResourceAccessKind.Allow);

            core.WebMessageReceived += Core_WebMessageReceived;
            core.NavigationCompleted += Core_NavigationCompleted;
            core.DocumentTitleChanged += (_, _) =>
            {
                try
                {
                    var title = core.DocumentTitle;
                    if (string.IsNullOrWhiteSpace(title))
                        return;

                    // A title that already contains VELRANEX is used as-is; any other
                    // title gets the app name in front, e.g. "Invoice" becomes "TelvoVio —
                    // Invoice".
                    Text = title.Contains("VELRANEX", StringComparison.OrdinalIgnoreCase)
                        ? title
                        : "TelvoVio — " + title;
                }
                catch
                {
                    /* ignore */
                }
            };

            core.Navigate($"https://{AppHost}/index.html");
            // The pipe starts listening only here. A second instance launched earlier times out
            // after 2000 ms and shows its warning.
            StartPipeServer();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Failed to start the WebView2 shell.\n\n" +
                "Install or repair the Microsoft Edge WebView2 Runtime, then try again.\n\n" +
                ex.Message,
                "TelvoVio",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // Closing the main form ends Application.Run, so the process exits.
            Close();
        }
    }

    private void Core_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // After 2.5 s this marks the page ready and flushes on the UI thread. The _pageReady check
        // inside skips that if the ready message arrived meanwhile.
        if (e.IsSuccess && !_pageReady)
        {
            // Safety net: if ready message is lost, mark page ready after short delay.
            _ = Task.Delay(2500).ContinueWith(_ =>
            {
                try
                {
                    // BeginInvoke throws if the handle is already gone, e.g. when the form closed
                    // during the delay; the catch swallows that.
                    BeginInvoke(new Action(() =>
                    {
                        if (_pageReady)
                            return;
                        _pageReady = true;
                        _ = FlushPendingOpensAsync();
                    }));
                }
                catch
                {
                    /* ignore */
                }
            });
        }
    }

    private void Core_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var json = e.WebMessageAsJson;
            if (string.IsNullOrWhiteSpace(json))
                return;

            // Expects an object with a string "type". "ready" flushes queued files and "open-docs"
            // opens the how-to. Other types are ignored, and malformed JSON or a non-string type
            // throws into the catch.
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("type", out var t))
                return;

            var type = t.GetString();
            if (type == "ready")
            {
                _pageReady = true;
                _ = FlushPendingOpensAsync();
            }
            else if (type == "open-docs")
            {
                OpenHowToDoc();
            }
        }
        catch
        {
            /* ignore malformed messages */
        }
    }

    /// <summary>
    /// Called from the pipe thread. It queues files that exist and aren't already queued, comparing
    /// paths case-insensitively. It then marshals to the UI thread to restore, focus and flush.
    /// Before the handle exists, files simply stay queued.
    /// </summary>
    private void EnqueueFiles(IEnumerable<string> paths)
    {
        lock (_gate)
        {
            foreach (var file in paths)
            {
                if (File.Exists(file) && !_pendingOpen.Contains(file, StringComparer.OrdinalIgnoreCase))
                    _pendingOpen.Add(file);
            }
        }

        if (IsHandleCreated)
        {
            BeginInvoke(new Action(() =>
            {
                if (WindowState == FormWindowState.Minimized)
                    WindowState = FormWindowState.Normal;
                Activate();
                _ = FlushPendingOpensAsync();
            }));
        }
    }

    /// <summary>
    /// Returns early, leaving the queue intact, until WebView2 and the temp folder exist and the
    /// page is ready. It takes and clears the queue under the lock. Each file is copied with a GUID
    /// prefix, so two report.pdf files from different folders get distinct names. A failed copy
    /// shows a warning and drops only that file.
    /// </summary>
    private Task FlushPendingOpensAsync()
    {
        if (_web.CoreWebView2 == null || _openMapDir == null || !_pageReady)
            return Task.CompletedTask;

        List<string> items;
        lock (_gate)
        {
            if (_pendingOpen.Count == 0)
                return Task.CompletedTask;
            items = _pendingOpen.ToList();
            _pendingOpen.Clear();
        }

        var payload = new List<object>();
        foreach (var file in items)
        {
            try
            {
                var name = Path.GetFileName(file);
                var safe = SanitizeFileName(name);
                var dest = Path.Combine(_openMapDir, $"{Guid.NewGuid():N}_{safe}");
                File.Copy(file, dest, overwrite: true);
                // The page receives the original file name for display and the mapped URL for
                // loading.
                payload.Add(new { name, url = $"https://{OpenHost}/{Path.GetFileName(dest)}" });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not prepare file for opening:\n" + file + "\n\n" + ex.Message,
                    "TelvoVio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        if (payload.Count == 0)
            return Task.CompletedTask;

        // Message shape: {"type":"open-files","files":[{"name":...,"url":...}]}.
        var jsonOut = JsonSerializer.Serialize(new { type = "open-files", files = payload });
        _web.CoreWebView2.PostWebMessageAsJson(jsonOut);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks for docs beside the app folder first, then inside it.
    /// </summary>
    static string? ResolveHowToPath()
    {
        var app = ResolveAppFolder();
        foreach (var p in new[]
                 {
                     Path.GetFullPath(Path.Combine(app, "..", "docs", "index.html")),
                     Path.Combine(app, "docs", "index.html")
                 })
        {
            if (File.Exists(p))
                return p;
        }

        return null;
    }

    static void OpenHowToDoc()
    {
        try
        {
            var path = ResolveHowToPath();
            if (path == null)
            {
                MessageBox.Show(
                    "Could not find docs\\index.html next to the app.",
                    "TelvoVio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Shell execute hands the HTML file to the default handler for .html.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Could not open the how-to:\n\n" + ex.Message,
                "TelvoVio",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    static string SanitizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        // Each invalid character becomes '_', e.g. "a:b.pdf" becomes "a_b.pdf". A name that is
        // empty or whitespace becomes document.pdf.
        return string.IsNullOrWhiteSpace(name) ? "document.pdf" : name;
    }

    /// <summary>
    /// A background loop serves one client at a time and reads each connection to end of stream,
    /// one path per line. Blank lines are skipped and quotes trimmed. Paths go to EnqueueFiles,
    /// while a message with no paths only activates the window. Cancellation ends the loop; other
    /// errors wait 200 ms and listen again.
    /// </summary>
    void StartPipeServer()
    {
        _pipeCts = new CancellationTokenSource();
        var token = _pipeCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // With a single allowed instance, each loop pass creates the server anew. The
                    // using disposes it before the next pass.
                    using var server = new NamedPipeServerStream(
                        Program.PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                    using var reader = new StreamReader(server, Encoding.UTF8);

                    var lines = new List<string>();
                    while (!reader.EndOfStream)
                    {
                        var line = await reader.ReadLineAsync().ConfigureAwait(false);
                        if (line == null) break;
                        if (!string.IsNullOrWhiteSpace(line))
                            lines.Add(line.Trim().Trim('"'));
                    }

                    if (lines.Count > 0)
                        EnqueueFiles(lines);
                    else if (IsHandleCreated)
                        BeginInvoke(new Action(Activate));
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    /* keep listening */
                    try
                    {
                        await Task.Delay(200, token).ConfigureAwait(false);
                    }
                    catch
                    {
                        break;
                    }
                }
            }
        }, token);
    }

    void TryDeleteOpenMap()
    {
        try
        {
            // Deletion is best-effort; a copy still in use leaves the folder behind.
            if (_openMapDir != null && Directory.Exists(_openMapDir))
                Directory.Delete(_openMapDir, recursive: true);
        }
        catch
        {
            /* ignore */
        }
    }
}
