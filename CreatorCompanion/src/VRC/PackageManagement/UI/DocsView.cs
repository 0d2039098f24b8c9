/*
 * Shows documentation in an embedded web view. While the view is shown, its button opens the page
 * currently loaded in the system browser.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Vuplex.WebView;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    public class DocsView : StateViewBase
    {
        public Transform webviewContainer;
        [SerializeField] private Button _openInBrowserButton;
        /// <summary>
        /// Set by other code after the web view exists. While it is null, OpenInBrowser does
        /// nothing.
        /// </summary>
        [HideInInspector] public IWebView webView;

        protected override void OnShow()
        {
            _openInBrowserButton.onClick.AddListener(OpenInBrowser);
        }
        
        private void OpenInBrowser()
        {
            if (webView == null)
                return;
            var url = webView.Url;
            VRCLibLogger.LogInfo("Opening " + url);
            Application.OpenURL(url);
        }

        protected override void OnHide()
        {
            _openInBrowserButton.onClick.RemoveAllListeners();
        }
    }
}
