/*
 * Filters the launch arguments to existing .pdf or .ccspdf files and uses a named mutex to tell
 * whether another instance is running. The first instance opens the main window with those files;
 * any later one sends them over a named pipe to the running window and exits.
 */
using System.IO.Pipes;
using System.Text;

namespace TelvoVio.Shell;

internal static class Program
{
    public const string MutexName = @"Local\VELRANEX.PdfEditor.WebView2.Shell.v1";
    public const string PipeName = "VELRANEX.PdfEditor.WebView2.Shell.v1";

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // Arguments starting with "-" are dropped as switches, and quotes are trimmed before the
        // existence check. Paths differing only in case collapse to one.
        var files = args
            .Where(a => !string.IsNullOrWhiteSpace(a) && !a.StartsWith("-", StringComparison.Ordinal))
            .Select(a => a.Trim('"'))
            .Where(File.Exists)
            .Where(p =>
            {
                var ext = Path.GetExtension(p).ToLowerInvariant();
                return ext is ".pdf" or ".ccspdf";
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The using holds the mutex until Main returns, so it lasts as long as the window.
        using var mutex = new Mutex(true, MutexName, out var createdNew);

        if (!createdNew)
        {
            try
            {
                ForwardToRunningInstance(files);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "TelvoVio is already running, but could not hand off the file.\n\n" + ex.Message,
                    "TelvoVio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            return;
        }

        Application.Run(new MainForm(files));
    }

    static void ForwardToRunningInstance(List<string> files)
    {
        using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
        client.Connect(2000);
        using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };

        if (files.Count == 0)
        {
            // An empty line still makes a connection, which the server treats as a request to
            // bring its window forward.
            writer.WriteLine();
            return;
        }

        foreach (var path in files)
            writer.WriteLine(Path.GetFullPath(path));
    }
}
