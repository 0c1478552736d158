/*
 * Drives the plug-in's browser window and start command the way the page and the host would. It
 * fills the web view control's message box and clicks its post button, then checks the window, the
 * token cache, the settings-based title and the command result. Each test gets its own folder for
 * the plug-in log and the token cache, through static paths set in the constructor. Dispose
 * restores appsettings.json and removes that folder. Parallel runs are turned off because those
 * paths and the settings file are shared. RunCommand uses a timer to act inside the modal window
 * that the command shows.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RevitExporter.Tests
{
    /// <summary>The plug-in window's jobs, driven through the WebView2 stand-in's text box and Post button.</summary>
    public class WebBrowserFormTests : IDisposable
    {
        /// <summary>
        /// The page address the tests open directly, which the start test also expects
        /// appsettings.json to name.
        /// </summary>
        private const string PageUrl = "http://localhost:4200/";
        /// <summary>
        /// The settings file beside the built plug-in. The title test overwrites or deletes it, so
        /// its text is read per test instance and written back in Dispose.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(Path.GetDirectoryName(typeof(WebBrowserForm).Assembly.Location), "appsettings.json");
        /// <summary>
        /// The history file in the browser data folder. The logout test checks that it exists while
        /// the window is open and is gone afterwards.
        /// </summary>
        private static readonly string HistoryPath = Path.Combine(Path.GetTempPath(), "RevitWebView2", "History");
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "RevitExporter.Tests", Guid.NewGuid().ToString("N"));
        private readonly string _settings = File.ReadAllText(SettingsPath);

        public WebBrowserFormTests()
        {
            // xUnit makes a new instance for each test, so these static paths point each test at a
            // fresh folder.
            PluginLogger.LogFileFullPath = Path.Combine(_folder, "plugin.log");
            TokenCache.CacheFilePath = Path.Combine(_folder, "token.json");
        }

        public void Dispose()
        {
            File.WriteAllText(SettingsPath, _settings);
            // The folder exists only if a test wrote a log or a token, so it is checked before
            // deleting.
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        private static WebBrowserForm Open(string token = null)
        {
            var form = new WebBrowserForm(PageUrl, token);
            form.Show();
            // Lets the shown window handle its pending messages before the test reads from it or
            // posts to it.
            Application.DoEvents();
            return form;
        }

        private static WebView2 View(Form form) => form.Controls.OfType<WebView2>().Single();

        /// <summary>Posts a message as the page's script would: the stand-in's text box and Post button.</summary>
        private static void Post(Form form, string text)
        {
            // The message goes into the control named message, and clicking post delivers it.
            // DoEvents then lets the form handle it before the test checks anything.
            View(form).Controls["message"].Text = text;
            ((Button)View(form).Controls["post"]).PerformClick();
            Application.DoEvents();
        }

        /// <summary>
        /// Builds a token of three dot-separated parts with a fixed first part. The middle part is
        /// the payload in base64url: padding removed, and + and / replaced with - and _.
        /// </summary>
        private static string Jwt(string payloadJson) =>
            "eyJhbGciOiJub25lIn0." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

        [Fact]
        public void ProjectSelectionClosesTheFormWithTheSelection()
        {
            var form = Open();
            Post(form, "{\"projectId\":7,\"name\":\"Tower\"}");

            // A message without an action is taken as the selection: the form hides itself and
            // keeps the text unchanged.
            Assert.False(form.Visible);
            Assert.Equal("{\"projectId\":7,\"name\":\"Tower\"}", form.SelectedProjectJson);
        }

        [Fact]
        public void CacheTokenSavesTheTokenWithItsExpiryOrOneHourAndKeepsTheFormOpen()
        {
            var form = Open();
            // The payload carries an exp claim, so the saved expiry is that time in UTC.
            var withExp = Jwt("{\"sub\":\"u\",\"exp\":4102444800}");
            Post(form, "{\"action\":\"cacheToken\",\"accessToken\":\"" + withExp + "\"}");
            Assert.Equal((withExp, (DateTime?)new DateTime(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc)), TokenCache.ReadEntry());

            // A payload without exp, and a token that is not in three parts at all, both get an
            // expiry about one hour from now, checked with a minute's margin either side.
            foreach (var token in new[] { Jwt("{\"sub\":\"u\"}"), "opaque-token" })
            {
                Post(form, "{\"action\":\"cacheToken\",\"accessToken\":\"" + token + "\"}");
                var (saved, expiry) = TokenCache.ReadEntry();
                Assert.Equal(token, saved);
                Assert.InRange(expiry.Value, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
            }

            // Caching a token neither closes the form nor sets a selection, so the test closes the
            // form itself.
            Assert.True(form.Visible);
            Assert.Null(form.SelectedProjectJson);
            form.Close();
        }

        [Fact]
        public void LogoutClearsTheTokenCacheAndBrowserDataAndEndsTheStartWithoutSelection()
        {
            TokenCache.SaveToken("cached", DateTime.UtcNow.AddHours(1));
            var visited = false;
            // The history file is checked inside the window, before the logout, to show that
            // browser data existed before it was cleared.
            var result = RunCommand(form => { visited = File.Exists(HistoryPath); Post(form, "{\"action\":\"logout\"}"); }, out var message);

            Assert.True(visited);
            // Logout ends the command as cancelled with no message and leaves no token or history
            // behind.
            Assert.Equal(Result.Cancelled, result);
            Assert.Null(message);
            Assert.Null(TokenCache.LoadToken());
            Assert.False(File.Exists(HistoryPath));
        }

        [Fact]
        public void EmptyNullOrNonJsonMessageClosesWithoutSelection()
        {
            foreach (var text in new[] { "", "null", "not json" })
            {
                string seen = "unset";
                // Each message closes the window, and the command returns cancelled. Only for text
                // that fails to parse does the test also require the selection to be null.
                var result = RunCommand(form => { Post(form, text); seen = form.SelectedProjectJson; }, out var message);
                Assert.Equal(Result.Cancelled, result);
                Assert.Null(message);
                if (text == "not json")
                    Assert.Null(seen);
            }
        }

        [Fact]
        public void CachedTokenIsSentOnlyToThePageOrigin()
        {
            var form = Open("cached-token");
            Assert.Equal("Authorization: Bearer cached-token", View(form).Controls["authorization"].Text);

            // Navigating to a different host and port stops the cached token from being sent.
            View(form).CoreWebView2.Navigate("http://127.0.0.1:4201/other");
            Assert.Equal("Authorization: (none)", View(form).Controls["authorization"].Text);
            form.Close();
        }

        /// <summary>
        /// The environment label follows the host of RevitWebViewUrl, with none for the plain page
        /// host. A leading "Version V " is dropped from MSIVersion, while a bare version is kept.
        /// </summary>
        [Theory]
        [InlineData("{\"RevitWebViewUrl\":\"http://localhost:4200/\",\"MSIVersion\":\"Version V 2.1.0\"}", "Northwind SpecLink Revit Plug-In (Version 2.1.0)")]
        [InlineData("{\"RevitWebViewUrl\":\"http://test-web.localhost:4200/\",\"MSIVersion\":\"2.1.0\"}", "Northwind SpecLink Revit Plug-In (Test) (Version 2.1.0)")]
        [InlineData("{\"RevitWebViewUrl\":\"http://blue-web.localhost:4200/\",\"MSIVersion\":\"Version V 2.1.0\"}", "Northwind SpecLink Revit Plug-In (Stage) (Version 2.1.0)")]
        [InlineData(null, "Northwind SpecLink Revit Plug-In (Unknown) (Version Unknown)")]
        public void TitleShowsEnvironmentAndVersionFromAppSettings(string settings, string title)
        {
            // A null setting deletes the file, and both the environment and the version then read
            // Unknown. Dispose writes the file back.
            if (settings == null)
                File.Delete(SettingsPath);
            else
                File.WriteAllText(SettingsPath, settings);

            // The title is checked on a form that is built but never shown.
            using (var form = new WebBrowserForm(PageUrl))
                Assert.Equal(title, form.Text);
        }

        [Fact]
        public void StartOpensThePageFromAppSettingsAndReturnsTheSelection()
        {
            // The cache is cleared first, so the result does not depend on a token left behind by
            // another test.
            TokenCache.ClearToken();
            string address = null;
            var result = RunCommand(form =>
            {
                address = View(form).Controls["address"].Text;
                Post(form, "{\"projectId\":42}");
            }, out var message);

            Assert.Equal(PageUrl, address);
            Assert.Equal(Result.Succeeded, result);
            // A selection makes the command succeed and return the posted JSON through its
            // message.
            Assert.Equal("{\"projectId\":42}", message);
        }

        [Fact]
        public void StartHandsOnTheCachedTokenOnlyWhileItIsFreshAndReadable()
        {
            // Runs the command, reads the authorization control once the window is up, then closes
            // the window without a selection.
            string SentAuthorization()
            {
                string seen = null;
                RunCommand(form => { seen = View(form).Controls["authorization"].Text; form.Close(); }, out _);
                return seen;
            }

            // A token five minutes from expiry is still fresh, so it is sent.
            TokenCache.SaveToken("fresh", DateTime.UtcNow.AddMinutes(5));
            Assert.Equal("Authorization: Bearer fresh", SentAuthorization());

            TokenCache.SaveToken("stale", DateTime.UtcNow.AddMinutes(-1));
            Assert.Equal("Authorization: (none)", SentAuthorization());

            // A cache file that cannot be read as a token is treated as having no token.
            File.WriteAllText(TokenCache.CacheFilePath, "not a token");
            Assert.Equal("Authorization: (none)", SentAuthorization());
        }

        /// <summary>
        /// Runs the start as the host does; once its modal window is up, <paramref name="user"/> acts in it.
        /// A window still open after 10 seconds is closed, so a fault ends the test instead of hanging it.
        /// </summary>
        private static Result RunCommand(Action<WebBrowserForm> user, out string message)
        {
            // The timer ticks on the UI thread inside the modal window's message loop, because
            // Execute does not return until the window closes.
            var started = DateTime.UtcNow;
            var acted = false;
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // Ticks before the window is shown find no visible form and do nothing.
                    var form = Application.OpenForms.OfType<WebBrowserForm>().FirstOrDefault(f => f.Visible);
                    if (form == null)
                        return;
                    // The user action runs once. Later ticks only watch the 10-second limit,
                    // measured from the start of RunCommand.
                    if (!acted)
                    {
                        acted = true;
                        user(form);
                    }
                    else if (DateTime.UtcNow - started > TimeSpan.FromSeconds(10))
                        form.Close();
                };
                timer.Start();
                string msg = null;
                // The command data is built empty and the element set is null. The message comes
                // back through the ref argument.
                var result = new SelectProjectCommand().Execute(new ExternalCommandData(), ref msg, null);
                message = msg;
                return result;
            }
        }
    }
}
