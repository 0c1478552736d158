/*
 * Hosts a web page in an embedded WebView2 browser inside a fixed-size dialog and turns the page's
 * posted messages into a project selection that callers read from SelectedProjectJson once the
 * form closes. When a cached bearer token is supplied, it is attached to requests bound for the
 * opened page's origin in three ways: a request header added by the browser host, a wrapped
 * window.fetch, and a sessionStorage entry. Without a token, stored browser data is wiped before
 * navigation so the page starts signed out. Messages can also log the user out or hand over a
 * fresh token, which is decoded for its expiry and saved through TokenCache. A log-viewer button,
 * a title built from appsettings.json and an icon are set up in the constructor before the browser
 * loads.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace RevitExporter
{
    /// <summary>
    /// Dialog form whose only result is SelectedProjectJson; the browser is created lazily in the
    /// Load handler, so nothing web-related exists until the form is shown.
    /// </summary>
    internal class WebBrowserForm : Form
    {
        /// <summary>
        /// Fills the client area below the 30-pixel top padding; its CoreWebView2 is null until
        /// EnsureCoreWebView2Async finishes in the Load handler.
        /// </summary>
        private WebView2 webView;
        /// <summary>
        /// The raw JSON of the last message that closed the form as a selection; the logout,
        /// cacheToken and non-JSON branches reset it to null before returning.
        /// </summary>
        public string SelectedProjectJson { get; private set; }
        private System.Windows.Forms.Button logsButton;

        public string AccessToken { get; set; }
        /// <summary>
        /// Bearer token passed in by the caller; null or empty means "not signed in" and triggers a
        /// browser data wipe on load, and logout sets it back to null.
        /// </summary>
        private string _cachedToken;

        /// <summary>
        /// All browser work is deferred to the Load event because WebView2 needs a window handle;
        /// the constructor only builds the title, the size, the icon and the two controls.
        /// </summary>
        public WebBrowserForm(string url, string cachedToken = null)
        {
            _cachedToken = cachedToken; // Store it

            // Set form title with environment and version
            SetFormTitle();

            // CreateLogsButton reads Width to place the button, so the size must be set before it
            // is called; with 1000 the button's left edge lands at 1000 - 110 - 15 = 875.
            Width = 1000;
            Height = 1000;
            MaximizeBox = false;

            // Set custom icon for the form
            SetFormIcon();

            // Create logs button as native WinForms control
            CreateLogsButton();

            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            // The 30-pixel top padding shrinks the docked browser so the 28-pixel button placed at
            // y = 5 stays visible above it.
            Padding = new Padding(0, 30, 0, 0); // Leave space at top for logs button
            Controls.Add(webView);

            // An async void handler, so any exception from WebView2 setup has to be caught inside
            // it, which the outer try does; otherwise it would surface on the UI message loop.
            Load += async (s, e) =>
            {
                // Create WebView2 environment with custom user data folder
                string userDataFolder = Path.Combine(Path.GetTempPath(), "RevitWebView2");

                // The user data folder is a fixed path under the temp directory, so cookies and
                // storage persist between form instances and between runs, which is why the
                // no-token case wipes them below.
                CoreWebView2Environment environment;

                try
                {
                    environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);

                    // Must complete before anything touches webView.CoreWebView2, including
                    // ClearBrowserDataAsync and the event subscriptions that follow.
                    await webView.EnsureCoreWebView2Async(environment);
                    // CLEAR BROWSER DATA IF NO CACHED TOKEN (prevents asking saved credentials)
                    if (string.IsNullOrEmpty(_cachedToken))
                    {
                        PluginLogger.LogActivity("No cached token found - clearing stale browser data");
                        // The wipe happens before Navigate, so the first page load starts with no
                        // leftover session.
                        await ClearBrowserDataAsync();
                    }

                    // INJECT TOKEN VIA JAVASCRIPT IF AVAILABLE
                    if (!string.IsNullOrEmpty(_cachedToken))
                    {
                        // The header handler, the filter and the start-up script below are all
                        // registered before Navigate, so the very first document and its requests
                        // are already covered.
                        PluginLogger.LogActivity("Setting up cached token injection for WebView2");

                        // The token is only sent to the origin of the page this form opens
                        string appOrigin = new Uri(url).GetLeftPart(UriPartial.Authority);

                        // Runs on every navigation; a failure while setting the frame-ancestor
                        // list is only logged, so navigation still goes on.
                        webView.CoreWebView2.NavigationStarting += (sender, args) =>
                        {
                            try
                            {
                                args.AdditionalAllowedFrameAncestors = "";
                            }
                            catch (Exception ex)
                            {
                                PluginLogger.LogException(ex);
                            }
                        };

                        // Intercept requests to the application origin and add Authorization header
                        webView.CoreWebView2.AddWebResourceRequestedFilter(appOrigin + "/*", CoreWebView2WebResourceContext.All);
                        // The filter string is a wildcard match, so the handler re-parses each
                        // request URI and compares scheme, host and port exactly, ignoring case,
                        // before adding the header; unparsable or foreign URIs are left untouched.
                        webView.CoreWebView2.WebResourceRequested += (sender, args) =>
                        {
                            try
                            {
                                // GetLeftPart(UriPartial.Authority) keeps scheme, host and any
                                // non-default port, so a request to the same host on another port
                                // or over another scheme does not match appOrigin.
                                if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var requestUri) ||
                                    !string.Equals(requestUri.GetLeftPart(UriPartial.Authority), appOrigin, StringComparison.OrdinalIgnoreCase))
                                {
                                    return;
                                }

                                // The field is read on every request rather than copied, so the
                                // header reflects whatever _cachedToken holds at that moment.
                                args.Request.Headers.SetHeader("Authorization", $"Bearer {_cachedToken}");
                            }
                            catch (Exception ex)
                            {
                                PluginLogger.LogException(ex);
                            }
                        };

                        // Inject JavaScript to set token before MSAL runs
                        await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync($@"
                            (function() {{
                                const cachedToken = {JsonSerializer.Serialize(_cachedToken)};
                                const appOrigin = {JsonSerializer.Serialize(appOrigin)};

                                // Only documents from the application origin receive the token
                                if (window.location.origin.toLowerCase() !== appOrigin.toLowerCase()) {{
                                    return;
                                }}
                                
                                // Wait for DOM to be ready before accessing sessionStorage
                                function initializeTokenInjection() {{
                                    try {{
                                        // Store token in sessionStorage for reference (only if available)
                                        if (typeof(Storage) !== 'undefined') {{
                                            try {{
                                                sessionStorage.setItem('cached_access_token', cachedToken);
                                            }} catch(e) {{
                                                console.warn('sessionStorage not available:', e);
                                            }}
                                        }}
                                    }} catch(e) {{
                                        console.warn('Could not access sessionStorage:', e);
                                    }}
                                    
                                    // Override fetch to add Authorization header
                                    const originalFetch = window.fetch;
                                    window.fetch = function(...args) {{
                                        let [resource, config] = args;
                                        config = config || {{}};
                                        config.headers = config.headers || {{}};
                                        
                                        let targetOrigin = null;
                                        try {{
                                            const target = (typeof Request !== 'undefined' && resource instanceof Request) ? resource.url : String(resource);
                                            targetOrigin = new URL(target, window.location.href).origin;
                                        }} catch(e) {{
                                            targetOrigin = null;
                                        }}
                                        
                                        // Add Bearer token if not already present and the request goes to the application origin
                                        if (targetOrigin && targetOrigin.toLowerCase() === appOrigin.toLowerCase() &&
                                            !config.headers['Authorization'] && !config.headers['authorization']) {{
                                            config.headers['Authorization'] = 'Bearer ' + cachedToken;
                                        }}
                                        
                                        return originalFetch(resource, config);
                                    }};
                                    
                                    console.log('Token injection complete');
                                }}
                                
                                // Initialize immediately for fetch override
                                initializeTokenInjection();
                                
                                // Also initialize when DOM is ready (for sessionStorage)
                                if (document.readyState === 'loading') {{
                                    document.addEventListener('DOMContentLoaded', initializeTokenInjection);
                                }} else {{
                                    initializeTokenInjection();
                                }}
                            }})();
                        ");
                    }

                    // Navigate to URL
                    webView.CoreWebView2.Navigate(url);

                    // Listen for messages from Angular (project selection)
                    webView.CoreWebView2.WebMessageReceived += async (sender, args) =>
                    {
                        // This try covers the whole message branch; anything that escapes the
                        // inner parse handling is reported in a dialog and the form stays open.
                        try
                        {
                            // This is stored before the message is inspected. Every branch that
                            // does not close with a project selection (logout, token caching, non-JSON)
                            // sets it back to null, so after the form closes a caller sees either
                            // the selection JSON or null.
                            SelectedProjectJson = args.WebMessageAsJson;

                            // Check for empty or null messages (used to close form without selection)
                            if (string.IsNullOrEmpty(SelectedProjectJson) ||
                                SelectedProjectJson.Trim().Equals("null", StringComparison.OrdinalIgnoreCase))
                            {
                                // An empty message or a literal JSON null closes the form without
                                // further parsing; SelectedProjectJson keeps whatever the message
                                // held.
                                PluginLogger.LogActivity("WebView received empty or null message, closing form");
                                // Close goes through Invoke so it runs on the form's UI thread
                                // whichever thread this async handler continues on.
                                this.Invoke(() => this.Close());
                                return;
                            }

                            // Handle special message: logout request from ProjectList
                            try
                            {
                                // JObject.Parse only accepts a JSON object; a posted bare string,
                                // number or array throws a JsonException and ends up in the
                                // non-JSON branch below, so a project selection has to be an
                                // object.
                                var messageData = Newtonsoft.Json.Linq.JObject.Parse(SelectedProjectJson);

                                // The null-conditional means a message without an "action" key
                                // skips both special actions and falls through to the closing
                                // selection path.
                                if (messageData["action"]?.ToString() == "logout")
                                {
                                    PluginLogger.LogActivity("User requested logout from ProjectList");

                                    // Clear local C# token cache
                                    PluginLogger.LogActivity("Clearing local token cache...");
                                    // Both the persisted cache and the in-memory field are
                                    // cleared, so neither the saved cache nor later request
                                    // headers hold the old token.
                                    TokenCache.ClearToken();
                                    _cachedToken = null;

                                    // Clear WebView2 SSO cache aggressively
                                    PluginLogger.LogActivity("Clearing WebView2 cookies and cache...");
                                    // Awaited before closing so the profile wipe finishes while
                                    // CoreWebView2 still exists.
                                    await ClearBrowserDataAsync();

                                    PluginLogger.LogActivity("✅ Logout complete - cache and cookies cleared");
                                    PluginLogger.LogActivity("ℹ️ User will be required to log in again on next plugin launch");
                                    PluginLogger.LogActivity("ℹ️ Other applications using SSO remain unaffected");

                                    // A logout is no project selection
                                    SelectedProjectJson = null;

                                    // Close the form to allow user to go back to restart
                                    this.Invoke(() => this.Close());
                                    // Returning here skips the final Close at the bottom of the
                                    // handler, which would otherwise run a second time.
                                    return;
                                }

                                // Handle token caching message from WebView (when user logs in)
                                if (messageData["action"]?.ToString() == "cacheToken")
                                {
                                    // A cacheToken message without an accessToken key is logged
                                    // and ignored; the form stays open either way.
                                    if (messageData["accessToken"] != null)
                                    {
                                        var token = messageData["accessToken"].ToString();
                                        // Returns null when the token is not a three-part JWT, has
                                        // an undecodable payload or lacks an "exp" claim.
                                        var expiry = ExtractTokenExpiry(token);

                                        if (expiry.HasValue)
                                        {
                                            // Negative when the token is already expired; for a
                                            // token expiring 90 minutes from now the log shows
                                            // 90.00.
                                            var timeUntilExpiry = expiry.Value - DateTime.UtcNow;
                                            PluginLogger.LogActivity($"Token will expire in {timeUntilExpiry.TotalMinutes:F2} minutes");

                                            TokenCache.SaveToken(token, expiry);
                                            PluginLogger.LogActivity("✅ Token cached successfully");
                                        }
                                        else
                                        {
                                            // If we can't extract expiry, use a 1-hour default
                                            expiry = DateTime.UtcNow.AddHours(1);
                                            // The fallback counts an hour from the moment the
                                            // message arrived, not from when the token was issued.
                                            PluginLogger.LogActivity("⚠️ Could not extract expiry from token, using 1 hour fallback");
                                            TokenCache.SaveToken(token, expiry);
                                            PluginLogger.LogActivity("✅ Token cached with fallback expiry");
                                        }
                                    }
                                    else
                                    {
                                        PluginLogger.LogActivity("❌ cacheToken action received but accessToken is null");
                                    }

                                    // This is just a caching message - don't treat it as project selection
                                    SelectedProjectJson = null;
                                    // The form is meant to stay open after a login hand-over so
                                    // the user can go on to pick a project.
                                    return; // Exit early, don't close form
                                }
                            }
                            catch (Newtonsoft.Json.JsonException jsonEx)
                            {
                                // Not a JSON message, might be unexpected format
                                PluginLogger.LogActivity($"Received non-JSON message from WebView: {SelectedProjectJson}");
                                // Handles any JsonException, including a message that is valid
                                // JSON but not an object; the raw text is logged before being
                                // cleared.
                                PluginLogger.LogException(jsonEx);
                                
                                // Clear and close - probably not a valid project selection
                                SelectedProjectJson = null;
                                // Closing with SelectedProjectJson null tells the caller no
                                // project was chosen.
                                this.Invoke(() => this.Close());
                                return;
                            }
                            catch (Exception ex)
                            {
                                // Other parsing errors - log and continue
                                PluginLogger.LogException(ex);
                            }

                            // Only close form when project is actually selected (not for token caching)
                            this.Invoke(() => this.Close());
                        }
                        catch (Exception ex)
                        {
                            PluginLogger.LogActivity("❌ Error in WebMessageReceived handler");
                            PluginLogger.LogException(ex);

                            // Show user-friendly error with option to view logs
                            ShowErrorWithLogOption(
                                "Project Selection Error",
                                $"Failed to process message from browser: {ex.Message}"
                            );
                        }
                    };
                }
                catch (Exception ex)
                {
                    // Covers failures creating the environment, initialising the control, clearing
                    // data or registering scripts, all of which leave the browser unusable, so the
                    // form closes after the dialog.
                    PluginLogger.LogException(ex);

                    // Show user-friendly error with option to view logs
                    ShowErrorWithLogOption(
                        "WebView2 Error",
                        $"WebView2 failed to load: {ex.Message}"
                    );

                    // Called directly without Invoke because this catch runs inside the Load
                    // handler's own continuation.
                    this.Close();
                }
            };
        }

        /// <summary>
        /// Clears all WebView2 profile data to force fresh authentication
        /// </summary>
        private async Task ClearBrowserDataAsync()
        {
            // Errors are logged and swallowed, so both callers carry on to navigation or closing
            // even if the wipe fails.
            try
            {
                // Guards calls made before EnsureCoreWebView2Async has completed or after the
                // control is disposed; in that case nothing is cleared and only a log line is
                // written.
                if (webView?.CoreWebView2 != null)
                {
                    PluginLogger.LogActivity("Clearing WebView2 browser data (cookies, cache, storage)...");

                    // Get the Profile from CoreWebView2
                    var profile = webView.CoreWebView2.Profile;

                    // AllProfile covers cookies, cache and all site storage for this profile,
                    // which includes the sessionStorage entry written by the start-up script.
                    await profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);

                    PluginLogger.LogActivity("✅ WebView2 browser data cleared successfully");
                }
                else
                {
                    PluginLogger.LogActivity("⚠️ WebView2 CoreWebView2 is null, cannot clear browser data");
                }
            }
            catch (Exception ex)
            {
                PluginLogger.LogActivity("❌ Error clearing WebView2 browser data");
                PluginLogger.LogException(ex);
            }
        }

        /// <summary>
        /// The environment label is shown only when it is not "Production", so the "Unknown" and
        /// "Error" results from LoadEnvironmentAndVersion also appear in the title.
        /// </summary>
        private void SetFormTitle()
        {
            try
            {
                // Never throws for a missing file or bad JSON, since LoadEnvironmentAndVersion
                // returns placeholder pairs instead; the catch here only covers anything else.
                var (environment, version) = LoadEnvironmentAndVersion();

                // Only show environment for non-production environments
                if (environment == "Production")
                {
                    Text = $"Northwind SpecLink Revit Plug-In (Version {version})";
                }
                else
                {
                    Text = $"Northwind SpecLink Revit Plug-In ({environment}) (Version {version})";
                }
            }
            catch (Exception ex)
            {
                PluginLogger.LogException(ex);
                // Same base title as the production case, just without a version.
                Text = "Northwind SpecLink Revit Plug-In"; // Fallback
            }
        }

        /// <summary>
        /// Reads appsettings.json from the folder holding this assembly, not from the working
        /// directory; a missing file gives ("Unknown", "Unknown") and any read or parse failure
        /// gives ("Error", "Error").
        /// </summary>
        private (string environment, string version) LoadEnvironmentAndVersion()
        {
            try
            {
                // Get the plugin directory path
                var pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var appSettingsPath = Path.Combine(pluginDirectory, "appsettings.json");

                if (!File.Exists(appSettingsPath))
                {
                    PluginLogger.LogActivity("appsettings.json not found at: " + appSettingsPath);
                    return ("Unknown", "Unknown");
                }

                var jsonContent = File.ReadAllText(appSettingsPath);
                // The JsonDocument holds pooled buffers, so the using declaration disposes it when
                // the method returns.
                using var doc = JsonDocument.Parse(jsonContent);
                var root = doc.RootElement;

                // Extract environment info from RevitWebViewUrl
                var environment = "Production"; // Default
                // With no RevitWebViewUrl key the environment stays "Production"; the label comes
                // only from substrings of the URL.
                if (root.TryGetProperty("RevitWebViewUrl", out var webViewUrlElement))
                {
                    var webViewUrl = webViewUrlElement.GetString() ?? "";
                    // "test-" is checked first, so a URL containing both "test-" and "blue-" is
                    // labelled Test.
                    if (webViewUrl.Contains("test-"))
                        environment = "Test";
                    else if (webViewUrl.Contains("blue-"))
                        environment = "Stage";
                }

                // Extract version from MSIVersion and clean it up
                var version = "Unknown";
                // A missing key or JSON null leaves "Unknown"; a value such as "Version V X" is
                // trimmed to "X", and other values are used as they are.
                if (root.TryGetProperty("MSIVersion", out var msiVersionElement))
                {
                    version = msiVersionElement.GetString() ?? "Unknown";
                    // Remove "Version V " prefix if present
                    if (version.StartsWith("Version V "))
                        version = version.Substring("Version V ".Length);
                }

                return (environment, version);
            }
            catch (Exception ex)
            {
                PluginLogger.LogException(ex);
                return ("Error", "Error");
            }
        }

        /// <summary>
        /// Builds the log button by hand rather than through a designer; it has to run after Width
        /// is set because its start position is computed from it.
        /// </summary>
        private void CreateLogsButton()
        {
            logsButton = new System.Windows.Forms.Button();
            logsButton.Text = "📄 View Logs";
            logsButton.Size = new System.Drawing.Size(110, 28);
            logsButton.BackColor = System.Drawing.Color.FromArgb(51, 122, 183); // app-blue
            logsButton.ForeColor = System.Drawing.Color.White;
            logsButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            logsButton.FlatAppearance.BorderSize = 0;
            logsButton.Font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Regular);
            logsButton.Cursor = System.Windows.Forms.Cursors.Hand;
            logsButton.TabStop = false;
            logsButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            // Add tooltip
            var tooltip = new System.Windows.Forms.ToolTip();
            // Only the file name is shown in the tooltip; the full path appears in
            // ShowErrorWithLogOption's dialog.
            tooltip.SetToolTip(logsButton, "Click to open the application log file\nLocation: " + Path.GetFileName(PluginLogger.LogFileFullPath));

            // Position in top-right corner
            logsButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            // Right-aligned with a 15-pixel margin from the form's outer width at 5 pixels down,
            // inside the 30-pixel padding strip.
            logsButton.Location = new System.Drawing.Point(this.Width - logsButton.Width - 15, 5);

            logsButton.Click += LogsButton_Click;

            // Hover effects
            logsButton.MouseEnter += (s, e) => logsButton.BackColor = System.Drawing.Color.FromArgb(40, 96, 144); // app-blue-dark
            logsButton.MouseLeave += (s, e) => logsButton.BackColor = System.Drawing.Color.FromArgb(51, 122, 183); // app-blue

            // Handle form resize to keep button positioned correctly
            this.Resize += (s, e) =>
            {
                if (logsButton != null)
                {
                    // Repeats the start-up placement formula on every resize, alongside the Top |
                    // Right anchor, so the button keeps the same 15-pixel right margin.
                    logsButton.Location = new System.Drawing.Point(this.Width - logsButton.Width - 15, 5);
                }
            };

            // Add to form
            this.Controls.Add(logsButton);
            // Keeps the button above the browser in z-order where the two overlap by a few pixels
            // at the top.
            logsButton.BringToFront(); // Ensure it's on top
        }

        /// <summary>
        /// A failure to open the log is reported in a plain error box, since offering the log again
        /// would not help.
        /// </summary>
        private void LogsButton_Click(object sender, EventArgs e)
        {
            try
            {
                PluginLogger.OpenLogFile();
            }
            catch (Exception ex)
            {
                PluginLogger.LogException(ex);
                System.Windows.Forms.MessageBox.Show(
                    $"Failed to open log file: {ex.Message}",
                    "Error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows an error MessageBox with option to open log file
        /// </summary>
        private static void ShowErrorWithLogOption(string title, string message)
        {
            // The dialog always shows the full log path, so the user can find the file even when
            // they answer No.
            var result = System.Windows.Forms.MessageBox.Show(
                $"{message}\n\nWould you like to open the log file for more details?\n\nLog file location:\n{PluginLogger.LogFileFullPath}",
                title,
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Error);

            if (result == System.Windows.Forms.DialogResult.Yes)
            {
                PluginLogger.OpenLogFile();
            }
        }


        /// <summary>
        /// Icon problems never stop the form from opening: it tries the embedded resource, then a
        /// file next to the assembly, and otherwise keeps the default icon.
        /// </summary>
        private void SetFormIcon()
        {
            try
            {
                // Load icon from embedded resource or file
                var assembly = Assembly.GetExecutingAssembly();

                // Try to load from embedded resources first
                using var iconStream = assembly.GetManifestResourceStream("RevitExporter.RIB.ico");
                // GetManifestResourceStream returns null when no resource has that exact name,
                // which sends control to the file fallback.
                if (iconStream != null)
                {
                    this.Icon = new System.Drawing.Icon(iconStream);
                    return;
                }

                // Fallback: try to load from file in the same directory as the assembly
                var assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // If the assembly directory cannot be determined, the empty string makes this a
                // path relative to the process working directory.
                var iconPath = Path.Combine(assemblyLocation ?? "", "RIB.ico");
                if (File.Exists(iconPath))
                {
                    this.Icon = new System.Drawing.Icon(iconPath);
                    return;
                }

                // If we reach here, no icon was found
                PluginLogger.LogActivity("Icon resource 'RevitExporter.RIB.ico' not found, using default icon");
            }
            catch (Exception ex)
            {
                PluginLogger.LogException(ex);
                PluginLogger.LogActivity("Failed to load form icon, continuing with default icon");
                // Don't fail the form creation if icon loading fails
            }
        }

        /// <summary>
        /// Extracts expiry time from JWT token payload
        /// </summary>
        private DateTime? ExtractTokenExpiry(string token)
        {
            // Every failure, whether malformed Base64, bad JSON or a non-numeric exp, is logged
            // and turned into null, so the caller falls back to its one-hour expiry.
            try
            {
                if (string.IsNullOrEmpty(token))
                    return null;

                // JWT structure: header.payload.signature
                var parts = token.Split('.');
                // A JWT must have exactly three dot-separated segments; anything else, such as a
                // five-segment encrypted token, is treated as having no expiry.
                if (parts.Length != 3)
                    return null;

                // Extract payload (base64url encoded)

                string payload = parts[1];

                // Convert from Base64URL to standard Base64
                payload = payload.Replace('-', '+').Replace('_', '/');

                // Add padding if necessary
                switch (payload.Length % 4)
                {
                    // Base64 wants lengths divisible by 4: a 10-character payload gives 10 % 4 = 2
                    // and gets "==" to reach 12, while a 7-character one gets a single "=". A
                    // remainder of 1 cannot be valid and makes FromBase64String throw
                    // FormatException.
                    case 2: payload += "=="; break;
                    case 3: payload += "="; break;
                }

                var decodedBytes = Convert.FromBase64String(payload);
                var decodedJson = System.Text.Encoding.UTF8.GetString(decodedBytes);
                var jsonPayload = JObject.Parse(decodedJson);

                if (jsonPayload["exp"] != null)
                {
                    // Convert Unix time to DateTime
                    long expUnixSeconds = (long)jsonPayload["exp"];
                    // "exp" is seconds since the Unix epoch, so the result is already UTC and is
                    // compared against DateTime.UtcNow by the caller.
                    var expiryDateTime = DateTimeOffset.FromUnixTimeSeconds(expUnixSeconds).UtcDateTime;
                    return expiryDateTime;
                }

                // A token without an exp claim is valid here, but null makes the caller apply the
                // one-hour fallback.
                return null;
            }
            catch (FormatException ex)
            {
                PluginLogger.LogException(ex);
                return null;
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                PluginLogger.LogException(ex);
                return null;
            }
            catch (Exception ex)
            {
                PluginLogger.LogException(ex);
                return null;
            }
        }
    }
}
