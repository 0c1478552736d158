// Stands in for the WebView2 browser control (Microsoft.Web.WebView2.WinForms.WebView2), which cannot run under Mono.
// A plain control: it shows the address it navigated to and the Authorization header the request would carry;
// in place of the page, a text box and a Post button send the text to the host as the page's script would.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label _address = new Label { Name = "address", Dock = DockStyle.Top, Height = 40, Text = "about:blank" };
        private readonly Label _authorization = new Label { Name = "authorization", Dock = DockStyle.Top, Height = 24, Text = "Authorization: (none)" };
        private readonly TextBox _message = new TextBox { Name = "message", Dock = DockStyle.Top };
        private readonly Button _post = new Button { Name = "post", Dock = DockStyle.Top, Text = "Post" };

        public WebView2()
        {
            // Docked controls stack from the last added down: address, header, text box, button.
            Controls.AddRange(new Control[] { _post, _message, _authorization, _address });
            void Post()
            {
                var text = _message.Text;
                // A page posts each message on its own, so the box is emptied once its text is posted.
                _message.Clear();
                CoreWebView2?.PostWebMessage(text);
            }
            _post.Click += (s, e) => Post();
            _message.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                    Post();
            };
        }

        /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(environment);
            CoreWebView2.Navigated += request =>
            {
                _address.Text = request.Uri;
                var authorization = request.Headers.GetHeader("Authorization");
                _authorization.Text = "Authorization: " + (authorization ?? "(none)");
                _message.Focus();
            };
            return Task.CompletedTask;
        }
    }
}
