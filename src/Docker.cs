using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace Zennedex.CalligraphyMaker
{
    /// <summary>
    /// The docker CorelDRAW creates from AppUI.xslt: a WPF control hosting the panel page in
    /// WebView2, with a Bridge exposed to the page's script.
    /// </summary>
    public class Docker : UserControl
    {
        /// <summary>The add-in's version, a const so that no other class loads this WPF type.</summary>
        public const string Version = "1.0.0";

        private readonly object _app;
        private readonly WebView2 _view = new WebView2();

        /// <summary>app is CorelDRAW's application object.</summary>
        public Docker(object app)
        {
            _app = app;
            Content = _view;
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoaded;
            string dir = Path.GetDirectoryName(typeof(Docker).Assembly.Location);
            try
            {
                var env = await WebView2Env.CreateAsync(dir, Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Zennedex", "CalligraphyMaker", "WebView2"));
                await _view.EnsureCoreWebView2Async(env);
            }
            catch (WebView2Env.RuntimeMissingException ex)
            {
                Log.Error("webview2", ex);
                Content = new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
                return;
            }
            var core = _view.CoreWebView2;
            // Fetch and the loopback post from other threads; the page is reached on the UI thread.
            var bridge = new Bridge(_app, this,
                json => Dispatcher.BeginInvoke(new Action(() => core.PostWebMessageAsJson(json))));
            core.AddHostObjectToScript("bridge", bridge);
            core.NewWindowRequested += (s, args) =>
            {
                args.Handled = true;
                Bridge.OpenInBrowser(args.Uri);
            };
            core.Navigate(new Uri(Path.Combine(dir, "panel", "index.html")).AbsoluteUri);
        }
    }
}
