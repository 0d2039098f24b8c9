// Stand-in for the Vuplex web view (a renderer): a web view records and logs the URL that it is
// asked to show; the other types are plain declarations of what the app's Vuplex interfaces name.
using System;
using UnityEngine;

namespace Vuplex.WebView
{
    public interface IWebView
    {
        string Url { get; }

        void LoadUrl(string url);
    }

    public static class Web
    {
        public static IWebView CreateWebView() => new RecordingWebView();
    }

    class RecordingWebView : IWebView
    {
        public string Url { get; private set; }

        public void LoadUrl(string url)
        {
            Url = url;
            Debug.Log("WebView: loading " + url);
        }
    }

    public enum WebPluginType
    {
        Android,
        iOS,
        Mac,
        Windows
    }

    public class EventArgs<T> : EventArgs
    {
        public T Value;
    }

    public class PointerEventArgs : EventArgs
    {
        public Vector2 Point;
    }

    public class ScrolledEventArgs : EventArgs
    {
        public Vector2 ScrollDelta;
        public Vector2 Point;
    }
}
