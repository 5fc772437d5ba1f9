// STAND-IN for the CefSharp.Wpf package, which the package registry does not serve.
// It is not a browser engine: it holds only the members this program calls. Load fetches the page
// over HTTP (through the proxy set in the request context's "proxy" preference, asking the request
// handler for the proxy login when the proxy demands one) and keeps the HTML as the frame's source.
// Scripts are never run, so EvaluateScriptAsync always answers Success = false.
// On Windows the real CefSharp.Wpf package takes its place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace CefSharp
{
    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public object Result { get; set; }
        public string Message { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool IsLoading) { this.IsLoading = IsLoading; }
        public bool IsLoading { get; private set; }
    }

    public interface IWebBrowser { }

    public interface IBrowser { }

    public interface IAuthCallback
    {
        void Continue(string username, string password);
        void Cancel();
    }

    public interface IRequestContext
    {
        bool SetPreference(string name, object value, out string error);
    }

    /// <summary>
    /// Keeps the preferences it is given; the browser reads "proxy" from here.
    /// </summary>
    public class RequestContext : IRequestContext
    {
        internal readonly Dictionary<string, object> Preferences = new Dictionary<string, object>();

        public bool SetPreference(string name, object value, out string error)
        {
            lock (Preferences) { Preferences[name] = value; }
            error = string.Empty;
            return true;
        }
    }

    public static class Cef
    {
        public static TaskFactory UIThreadTaskFactory = new TaskFactory();
    }
}

namespace CefSharp.Handler
{
    public class RequestHandler
    {
        protected virtual bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            return false;
        }

        internal NetworkCredential AskProxyCredentials(IWebBrowser chromiumWebBrowser, string originUrl, Uri proxy)
        {
            CredentialsCallback callback = new CredentialsCallback();
            if (!GetAuthCredentials(chromiumWebBrowser, null, originUrl, true, proxy.Host, proxy.Port, "", "basic", callback)) { return null; }
            return callback.Credential;
        }

        private class CredentialsCallback : IAuthCallback
        {
            public NetworkCredential Credential;
            public void Continue(string username, string password) { Credential = new NetworkCredential(username, password); }
            public void Cancel() { Credential = null; }
        }
    }
}

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl, IWebBrowser, IDisposable
    {
        private string address;
        private string pageSource = string.Empty;

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public IRequestContext RequestContext { get; set; }
        public Handler.RequestHandler RequestHandler { get; set; }

        /// <summary>
        /// Setting the address loads it, as a navigation does.
        /// </summary>
        public string Address
        {
            get { return address; }
            set { Load(value); }
        }

        /// <summary>
        /// Always false: the stand-in runs no scripts.
        /// </summary>
        public bool CanExecuteJavascriptInMainFrame { get { return false; } }

        public void Load(string url)
        {
            address = url;
            Task.Run(() =>
            {
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
                string html = string.Empty;
                try { html = Fetch(url); }
                catch (Exception) { }
                pageSource = html;
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
            });
        }

        private string Fetch(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            object proxySetting = null;
            RequestContext context = RequestContext as RequestContext;
            if (context != null)
            {
                lock (context.Preferences) { context.Preferences.TryGetValue("proxy", out proxySetting); }
            }
            IDictionary<string, object> proxyValues = proxySetting as IDictionary<string, object>;
            if (proxyValues != null && proxyValues.ContainsKey("server"))
            {
                Uri proxyUri = new Uri("http://" + proxyValues["server"]);
                request.Proxy = new WebProxy(proxyUri);
                if (RequestHandler != null)
                {
                    request.Proxy.Credentials = RequestHandler.AskProxyCredentials(this, url, proxyUri);
                }
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                address = response.ResponseUri.ToString();
                return reader.ReadToEnd();
            }
        }

        public Task<string> GetSourceAsync()
        {
            return Task.FromResult(pageSource);
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            return Task.FromResult(new JavascriptResponse { Success = false, Message = "The CefSharp.Wpf stand-in does not run scripts" });
        }

        public void Dispose()
        {
            LoadingStateChanged = null;
        }
    }
}
