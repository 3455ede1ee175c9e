/*
 * A stand-in for the WebView2 runtime, which can't be had off Windows. It renders nothing and runs
 * no script. Navigate resolves the URL through the folder mappings and reads the page's <title>;
 * PostWebMessageAsJson is the page receiving a message, shown as a line in the control and written
 * to standard output; PostWebMessageFromPage is the page's side of the channel, what
 * window.chrome.webview.postMessage does in a real page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind
    {
        Deny,
        Allow,
        DenyCors,
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync()
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson)
        {
            WebMessageAsJson = webMessageAsJson;
        }

        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private readonly Control _view;
        private readonly ListBox _received;
        private readonly Dictionary<string, string> _folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(Control view, ListBox received)
        {
            _view = view;
            _received = received;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            _folders[hostName] = folderPath;
        }

        /// <summary>
        /// Completes after this call returns, on the UI thread: a page that exists sets its title,
        /// and IsSuccess tells whether it exists.
        /// </summary>
        public void Navigate(string uri)
        {
            var url = new Uri(uri);
            string file = _folders.TryGetValue(url.Host, out var folder)
                ? Path.Combine(folder, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/'))
                : null;
            _view.BeginInvoke(new Action(() =>
            {
                var found = file != null && File.Exists(file);
                if (found)
                {
                    var title = Regex.Match(File.ReadAllText(file), "<title>(.*?)</title>",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value.Trim();
                    if (title != DocumentTitle)
                    {
                        DocumentTitle = title;
                        DocumentTitleChanged?.Invoke(this, null);
                    }
                }

                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(found));
            }));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            _received.Items.Add(webMessageAsJson);
            Console.WriteLine(webMessageAsJson);
        }

        public void PostWebMessageFromPage(string webMessageAsJson)
        {
            _view.BeginInvoke(new Action(() =>
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson))));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly ListBox _received = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };

        public WebView2()
        {
            Controls.Add(_received);
        }

        /// <summary>Null until EnsureCoreWebView2Async completes.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(this, _received);
            return Task.CompletedTask;
        }
    }
}
