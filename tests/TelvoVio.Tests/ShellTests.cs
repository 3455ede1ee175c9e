/*
 * Tests drive MainForm and the Program type on one background UI thread and read what reaches the
 * page from standard output, which is redirected into PageOut, where each message the page
 * receives is written as a line of JSON. OpenedIn picks the open-files lines out of that text, and
 * PostWebMessageFromPage plays the page's side of the channel. Each test gets a fresh temp folder
 * and clears the output in the constructor. Dispose then closes the window and clears its pipe
 * listener before the next test starts, and tests run one at a time because they share the output,
 * the UI thread and the pipe name.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TelvoVio.Shell;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelvoVio.Tests;

/// <summary>
/// Each test shows a MainForm on one shared UI thread, with the WebView2 stand-in and the app and
/// docs folders the build copies; what reaches the page is read from standard output.
/// </summary>
public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// Static initializers run in the order they are written, so this must stay above Ui: StartUi
    /// hands it to Console.SetOut, which would otherwise get null.
    /// </summary>
    static readonly StringWriter PageOut = new();
    static readonly Control Ui = StartUi();
    /// <summary>
    /// The Guid is formatted as 32 hex digits with no hyphens, so each test instance gets its own
    /// folder.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "telvovio-tests", Guid.NewGuid().ToString("N"));
    MainForm? _form;

    public ShellTests()
    {
        Directory.CreateDirectory(_dir);
        // PageOut outlives each test, so it is emptied here. The clear runs through OnUi, on the
        // same thread as the form's handlers.
        OnUi(() => PageOut.GetStringBuilder().Clear());
    }

    static Control StartUi()
    {
        Console.SetOut(PageOut);
        var ready = new ManualResetEventSlim();
        Control? ui = null;
        // The control is created on this thread, so Invoke and BeginInvoke on it run their
        // delegates here. ready is set only after ui is assigned, so StartUi never returns null.
        var thread = new Thread(() =>
        {
            ui = new Control();
            ui.CreateControl();
            ready.Set();
            // This runs a message loop with no form, which keeps the thread pumping the delegates
            // that OnUi and the page's BeginInvoke calls post.
            Application.Run();
        }) { IsBackground = true };
        thread.Start();
        ready.Wait();
        return ui!;
    }

    /// <summary>
    /// Invoke blocks the caller until f has run on the UI thread and then returns its boxed result.
    /// </summary>
    static T OnUi<T>(Func<T> f) => (T)Ui.Invoke(f);

    static void WaitFor(Func<bool> done, int ms = 5000)
    {
        var clock = Stopwatch.StartNew();
        // The condition is checked on the UI thread every 50 ms. With the default 5000 ms that is
        // about 100 checks before the test fails with "timed out".
        while (!OnUi(done))
        {
            Assert.True(clock.ElapsedMilliseconds < ms, "timed out");
            Thread.Sleep(50);
        }
    }

    string MakeFile(string name)
    {
        var path = Path.Combine(_dir, name);
        // Only a PDF header line is written; the tests need the file to exist and have its name,
        // not a real document.
        File.WriteAllText(path, "%PDF-1.4\n");
        return path;
    }

    MainForm Show(params string[] files) =>
        _form = OnUi(() =>
        {
            // The form is built and shown on the UI thread and kept in _form, so Dispose can close
            // it.
            var form = new MainForm(files);
            form.Show();
            return form;
        });

    /// <summary>
    /// Single throws unless the form has exactly one WebView2 child.
    /// </summary>
    CoreWebView2 Page => OnUi(() => _form!.Controls.OfType<WebView2>().Single().CoreWebView2);

    /// <summary>A field of each file in each open-files message in the output, one list a message.</summary>
    static List<List<string>> OpenedIn(string output, string field = "name") =>
        output.Split('\n').Where(l => l.Contains("\"open-files\""))
            .Select(l => JsonDocument.Parse(l).RootElement.GetProperty("files").EnumerateArray()
                .Select(f => f.GetProperty(field).GetString()!).ToList())
            .ToList();

    /// <summary>What reached the page in this test.</summary>
    static List<List<string>> Opened(string field = "name") => OpenedIn(OnUi(() => PageOut.ToString()), field);

    static readonly Type Program = typeof(MainForm).Assembly.GetType("TelvoVio.Shell.Program")!;

    /// <summary>
    /// This plays the part of a second launch by calling the private static method with the list as
    /// its only argument.
    /// </summary>
    static void Forward(List<string> files) =>
        Program.GetMethod("ForwardToRunningInstance", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [files]);

    /// <summary>Waits for the message box the code shows, closes it and returns its text.</summary>
    static string CloseMessageBox()
    {
        Form? box = null;
        // The box's form type is matched by name, and its text is read from a private field
        // further down, both found by reflection.
        WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null);
        return OnUi(() =>
        {
            var text = (string)box!.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box);
            // Closing the box lets the code that showed it carry on.
            box.Close();
            return text;
        });
    }

    public void Dispose()
    {
        if (_form != null)
        {
            OnUi(() =>
            {
                _form.Close();
                // OnUi needs a result, so a dummy 0 is returned.
                return 0;
            });
            // Under Mono a cancelled WaitForConnectionAsync still takes one more connection, so
            // one is made here for the closed window's listener, and the next window waits until
            // that listener has let its socket go.
            var name = (string)Program.GetField("PipeName").GetValue(null);
            try
            {
                using var pipe = new NamedPipeClientStream(".", name, PipeDirection.Out);
                pipe.Connect(300);
            }
            catch (TimeoutException)
            {
                // That listener never started.
            }

            // The result of SpinUntil is ignored, so after 2 seconds the next test goes ahead
            // anyway.
            SpinWait.SpinUntil(() => !File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name)), 2000);
        }

        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Start_navigates_to_the_page_and_follows_its_title()
    {
        var form = Show();
        // The title arrives after Navigate's posted work runs on the UI thread, so it is polled
        // rather than read at once.
        WaitFor(() => form.Text == "TelvoVio — PDF Editor");
    }

    [Fact]
    public void Launch_files_are_filtered_and_posted_once_by_the_program()
    {
        var a = MakeFile("a.pdf");
        var b = MakeFile("b.CCSPDF");
        MakeFile("A.PDF");
        MakeFile("notes.txt");
        var temp = Path.Combine(_dir, "tmp");
        Directory.CreateDirectory(temp);
        // The built program runs as its own process with each argument quoted. A.PDF names the
        // same path as a.pdf when compared without case, and the expected result leaves it out,
        // along with the switch, the .txt file and the missing file.
        var start = new ProcessStartInfo("mono", string.Join(" ",
            new[] { Path.Combine(AppContext.BaseDirectory, "TelvoVio.exe"), a, "--switch", Path.Combine(_dir, "notes.txt"), Path.Combine(_dir, "missing.pdf"), Path.Combine(_dir, "A.PDF"), b }
                .Select(x => "\"" + x + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        // On Unix, Path.GetTempPath reads TMPDIR, so the child makes its copies under temp, where
        // the test can inspect them.
        start.EnvironmentVariables["TMPDIR"] = temp;
        using var child = Process.Start(start)!;
        var output = new StringWriter();
        child.OutputDataReceived += (_, e) => output.WriteLine(e.Data);
        child.BeginOutputReadLine();
        try
        {
            var clock = Stopwatch.StartNew();
            while (!output.ToString().Contains("open-files") && clock.ElapsedMilliseconds < 15000)
                Thread.Sleep(100);
            // After the first open-files line appears, the test waits a further 500 ms so that a
            // second posting would be caught by the Single below.
            Thread.Sleep(500);
        }
        finally
        {
            // Kill runs in finally, so the child never outlives the test even if the wait throws.
            child.Kill();
        }

        Assert.Equal(["a.pdf", "b.CCSPDF"], Assert.Single(OpenedIn(output.ToString())));
        var openDir = Directory.GetDirectories(Path.Combine(temp, "telvovio-open")).Single();
        foreach (var url in OpenedIn(output.ToString(), "url")[0])
        {
            // Each URL is expected to have the velranex-open.local host and a file name that
            // starts with 32 lowercase hex digits and an underscore.
            Assert.Matches("^https://velranex-open.local/[0-9a-f]{32}_", url);
            // The last segment of the URL must name a copy in the child's single open folder.
            Assert.True(File.Exists(Path.Combine(openDir, url.Substring(url.LastIndexOf('/') + 1))));
        }
    }

    [Fact]
    public void A_second_launch_hands_its_files_to_the_running_window()
    {
        Show(MakeFile("first.pdf"));
        // Files handed on while the page still loads wait for it.
        Forward([MakeFile("early.pdf")]);
        Thread.Sleep(500);
        // Nothing may be posted until the page reports ready.
        Assert.Empty(Opened());
        Page.PostWebMessageFromPage("{\"type\":\"ready\"}");
        WaitFor(() => Opened().Count == 1);
        // The launch file and the file handed on early arrive together, in that order, as one
        // message.
        Assert.Equal(["first.pdf", "early.pdf"], Opened()[0]);
        Forward([MakeFile("handed.pdf")]);
        WaitFor(() => Opened().Count == 2);
        // Once the page is ready, a file handed on later goes out at once as its own message.
        Assert.Equal(["handed.pdf"], Opened()[1]);
    }

    [Fact]
    public void Page_messages_ready_flushes_at_once_and_open_docs_opens_the_how_to()
    {
        Show(MakeFile("queued.pdf"));
        Page.PostWebMessageFromPage("{\"type\":\"ready\"}");
        // The 1500 ms limit is shorter than the default, which checks that ready flushes the queue
        // without delay.
        WaitFor(() => Opened().Count == 1, 1500);

        Page.PostWebMessageFromPage("{\"type\":\"open-docs\"}");
        Assert.StartsWith("Could not open the how-to:", CloseMessageBox());
    }

    [Fact]
    public void Closing_deletes_the_temp_folder()
    {
        var form = Show(MakeFile("closing.pdf"));
        Page.PostWebMessageFromPage("{\"type\":\"ready\"}");
        WaitFor(() => Opened().Count == 1);
        var url = Opened("url")[0][0];
        // The copy is found by its URL file name in any folder under telvovio-open, and Single
        // requires exactly one match.
        var copy = Directory.GetFiles(Path.Combine(Path.GetTempPath(), "telvovio-open"), url.Substring(url.LastIndexOf('/') + 1), SearchOption.AllDirectories).Single();

        OnUi(() =>
        {
            form.Close();
            return 0;
        });
        // Closing the form must remove the whole folder that holds the copy.
        Assert.False(Directory.Exists(Path.GetDirectoryName(copy)));
    }

    [Fact]
    public void Title_naming_velranex_stays_as_it_is_and_a_blank_one_is_ignored()
    {
        var form = Show();
        WaitFor(() => form.Text == "TelvoVio — PDF Editor");
        var app = Path.Combine(AppContext.BaseDirectory, "app");
        // These pages go into the built app folder, which the app.local host serves, and finally
        // removes them.
        File.WriteAllText(Path.Combine(app, "named.test.html"), "<title>Velranex Editor</title>");
        File.WriteAllText(Path.Combine(app, "blank.test.html"), "<title> </title>");
        try
        {
            Page.Navigate("https://app.local/named.test.html");
            WaitFor(() => form.Text == "Velranex Editor");
            Page.Navigate("https://app.local/blank.test.html");
            // The title " " is trimmed to "", and the form keeps its previous text.
            WaitFor(() => Page.DocumentTitle == "");
            Assert.Equal("Velranex Editor", OnUi(() => form.Text));
        }
        finally
        {
            File.Delete(Path.Combine(app, "named.test.html"));
            File.Delete(Path.Combine(app, "blank.test.html"));
        }
    }

    [Fact]
    public void Forwarded_paths_that_are_missing_or_queued_are_dropped_and_an_empty_forward_posts_nothing()
    {
        var queued = MakeFile("queued.pdf");
        MakeFile("QUEUED.PDF");
        Show(queued);
        Forward([]);
        Thread.Sleep(500);
        Assert.Empty(Opened());

        // Neither the missing path nor QUEUED.PDF, which matches the queued file without case, may
        // be added. The one message expected holds the launch file alone.
        Forward([Path.Combine(_dir, "missing.pdf"), Path.Combine(_dir, "QUEUED.PDF")]);
        WaitFor(() => Opened().Count == 1);
        Assert.Equal(["queued.pdf"], Opened()[0]);
    }

    [Fact]
    public void Malformed_or_unknown_messages_change_nothing_and_the_fallback_does_not_post_again()
    {
        Show(MakeFile("waiting.pdf"));
        // These cover bad JSON, an unknown type and a type that is not a string.
        Page.PostWebMessageFromPage("{not json");
        Page.PostWebMessageFromPage("{\"type\":\"other\"}");
        Page.PostWebMessageFromPage("{\"type\":1}");
        Thread.Sleep(500);
        Assert.Empty(Opened());

        Page.PostWebMessageFromPage("{\"type\":\"ready\"}");
        WaitFor(() => Opened().Count == 1);
        // After the ready flush, three more seconds must pass with no second posting.
        Thread.Sleep(3000);
        Assert.Single(Opened());
    }

    [Fact]
    public void Without_the_page_folder_an_error_box_shows_and_the_window_closes()
    {
        var app = Path.Combine(AppContext.BaseDirectory, "app");
        Directory.Move(app, app + ".away");
        try
        {
            // The box shows while the form loads, inside Show, so the form is shown without waiting.
            MainForm? form = null;
            // Invoke would not return until the box was closed, but CloseMessageBox, which closes
            // it, runs on this thread. BeginInvoke avoids that deadlock.
            Ui.BeginInvoke(new Action(() => (form = new MainForm([])).Show()));
            Assert.Contains("Could not find app\\index.html", CloseMessageBox());
            // Once the box is closed, the form is expected to dispose itself.
            WaitFor(() => form!.IsDisposed);
        }
        finally
        {
            // The folder is moved back in finally so later tests still find the page.
            Directory.Move(app + ".away", app);
        }
    }
}
