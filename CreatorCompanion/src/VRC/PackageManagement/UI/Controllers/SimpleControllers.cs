/*
 * Screen controllers for the app's state machine. Each controller hands its settings, typed view
 * and shared data to StateControllerBase. Three of them fill their view on entering their state,
 * after the base OnEnter runs: Welcome sets the intro text, SettingsController shows the settings,
 * and Docs loads a page. Tools adds nothing to the base.
 */
using Vuplex.WebView;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    public class Welcome : StateControllerBase
    {
        public const string IntroText = "Welcome to the Creator Companion {VERSION}! Create a new project, or add one that you have, to manage its packages.";

        public Welcome(Settings settings, WelcomeView view, StateManager.SharedData data) : base(settings, view, data)
        {
        }

        public override void OnEnter()
        {
            base.OnEnter();
            ((WelcomeView)view).SetText(IntroText);
        }
    }

    public class SettingsController : StateControllerBase
    {
        public SettingsController(Settings settings, SettingsView view, StateManager.SharedData data) : base(settings, view, data)
        {
        }

        public override void OnEnter()
        {
            base.OnEnter();
            ((SettingsView)view).Refresh(settings);
        }
    }

    public class Docs : StateControllerBase
    {
        public Docs(Settings settings, DocsView view, StateManager.SharedData data) : base(settings, view, data)
        {
        }

        /// <summary>
        /// The web view is made on the first visit and loads data.urlToLoad on each.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            var docsView = (DocsView)view;
            // Keeping the first web view means later visits reuse it. Because the URL is read at
            // each entry, data.urlToLoad must be set before switching to this state.
            if (docsView.webView == null)
            {
                docsView.webView = Web.CreateWebView();
            }
            docsView.webView.LoadUrl(data.urlToLoad);
        }
    }

    public class Tools : StateControllerBase
    {
        public Tools(Settings settings, ToolsView view, StateManager.SharedData data) : base(settings, view, data)
        {
        }
    }
}
