/*
 * Drives the header bar, which stays up across every state. Its constructor activates the view and
 * subscribes a handler to each button event. It also shows or hides the navigation from the shared
 * requirements flag and starts an update check. Most buttons become a state change through the
 * base TransitionTo, and the docs-style buttons first store a URL in the shared data. The update
 * button runs a download-and-install flow that ends by quitting the app.
 */
using System;
using UnityEngine;
using VRC.PackageManagement;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.Core;
using Semver;
using Serilog.Sinks.Unity3D;
// alias Serilog.Events.LogEventLevel to Level
using Level = Serilog.Events.LogEventLevel;

using VRC.PackageManagement.UI;


namespace VRC.PackageManagement.FSM.Controllers.Persistent
{
    public class Header : StateControllerBase
    {
        //this state controller always lives, represents an FSM header that lives across view states
        HeaderView _view;

        public Header(Settings settings, HeaderView view, StateManager.SharedData data) : base(settings, view, data)
        {
            _view = view;
            Initialize();
        }

        public void Initialize()
        {
            _view.gameObject.SetActive(true);
            _view.OnLogoClicked += OnLogoClicked;
            _view.OnUpdateClicked += OnUpdateClicked;
            _view.OnSettingsClicked += OnSettingsClicked;
            _view.OnAddProjectClicked += OnAddProjectClicked;
            _view.OnNewProjectClicked += OnNewProjectClicked;
            _view.OnDocsClicked += OnDocsClicked;
            _view.OnLearnAvatarsClicked += OnLearnAvatarsClicked;
            _view.OnLearnUdonClicked += OnLearnUdonClicked;
            _view.OnForumsClicked += OnForumsClicked;
            _view.OnToolsClicked += OnToolsClicked;
            _view.OnProjectsClicked += OnProjectsClicked;

            // Sets the starting navigation visibility from the flag's current value; later changes
            // arrive through the OnRequirementsMet subscription below, which fires on every later
            // assignment of the flag.
            _view.NavContainer.SetActive(data.RequirementsAreMet);

            data.OnRequirementsMet += OnRequirementsMet;

            // Check if remote Creator Companion has an update: 
            CheckForUpdates();
        }

        async void CheckForUpdates()
        {
            // Application.version is parsed leniently (SemVersionStyles.Any) before being passed
            // to VCC.UpdateAvailable; the update banner is only ever turned on here, never off.
            bool updateAvailable = await VCC.UpdateAvailable(SemVersion.Parse(Application.version, SemVersionStyles.Any));
            if (updateAvailable)
            {
                _view.ShowUpdate(true);
            }
        }

        async void OnUpdateClicked()
        {
            var choice = await Modal.Show("Update Available!", new[] { "Download and Install", "Ignore for Now" });
            // Index 0 is the first button, "Download and Install"; any other choice leaves the app
            // as it is.
            if (choice == 0)
            {

                // Update the log curtain with info we got from the log sink
                Unity3DLogEventSink.UnityLogEventHandler += LogToCurtain;
                
                // Because LogToCurtain is attached just above, this message and the log lines
                // raised during the download reach the curtain; the handler is detached again on
                // both outcomes.
                VRCLibLogger.LogInfo("Downloading VCC Update");
                _view.ShowCurtain(true);
                string file = await VCC.DownloadUpdate();
                // A null, empty or whitespace path counts as a failed download and takes the else
                // branch, which hides the curtain again.
                if (!String.IsNullOrWhiteSpace(file))
                {
                    VRCLibLogger.Log.Information("Creator Companion should now quit while Installer Runs.");
                    //Remove event handler before quiting app
                    Unity3DLogEventSink.UnityLogEventHandler -= LogToCurtain;
                    // Starts the downloaded installer with the /SILENT argument, then quits
                    // without waiting for it.
                    System.Diagnostics.Process.Start(file, "/SILENT");
                    Application.Quit();
                }
                else
                {
                    VRCLibLogger.LogWarning("There was a problem while downloading the update,sorry");
                    Unity3DLogEventSink.UnityLogEventHandler -= LogToCurtain;
                    _view.ShowCurtain(false);
                }
            }
        }

        private void LogToCurtain(object sender, string e)
        {
            _view.SetCurtainMessage(e);
        }


        void OnLearnAvatarsClicked()
        {
            // Each docs-style button stores its target in data.urlToLoad before requesting the
            // Docs state, so the value is already in place when Docs is entered.
            data.urlToLoad = "https://docs.vendor.example/docs/avatars-30";
            TransitionTo(StateManager.State.Docs);
        }

        void OnLearnUdonClicked()
        {
            data.urlToLoad = "https://docs.vendor.example/docs/getting-started-with-udon";
            TransitionTo(StateManager.State.Docs);
        }

        void OnForumsClicked()
        {
            data.urlToLoad = "https://ask.vendor.example";
            TransitionTo(StateManager.State.Docs);
        }

        void OnDocsClicked()
        {
            data.urlToLoad = "https://vcc.docs.vendor.example/";
            TransitionTo(StateManager.State.Docs);
        }

        private void OnRequirementsMet(bool value)
        {
            _view.ShowNav(value);
        }

        void OnLogoClicked()
        {
            TransitionTo(StateManager.State.Welcome);
        }

        void OnAddProjectClicked()
        {
            // The transition runs first and synchronously, so the shared project list controller
            // is already the current state, with its OnEnter done, before its add-project flow
            // starts.
            TransitionTo(StateManager.State.NewOrExisting);

            data.projectListController.OnAddProjectClicked();
        }

        void OnNewProjectClicked()
        {
            TransitionTo(StateManager.State.ChooseTemplate);
        }

        void OnProjectsClicked()
        {
            TransitionTo(StateManager.State.NewOrExisting);
        }

        void OnSettingsClicked()
        {
            TransitionTo(StateManager.State.Settings);
        }

        void OnToolsClicked()
        {
            TransitionTo(StateManager.State.Tools);
        }

        ~Header()
        {
            _view.OnProjectsClicked -= OnProjectsClicked;
            _view.OnUpdateClicked -= OnUpdateClicked;
            _view.OnSettingsClicked -= OnSettingsClicked;
            _view.OnLogoClicked -= OnLogoClicked;
            _view.OnDocsClicked -= OnDocsClicked;
        }
    }
}
