/*
 * Decides whether the app can go on: it needs a chosen Unity editor of a valid version and a
 * working git. On entry and after each change, it updates which install sections the view shows
 * and stores the result in shared data. If the requirements are met while the screen is shown, it
 * moves to the welcome screen a frame later. Unity is installed by running Unity Hub headless,
 * with its output streamed into a modal, and the editor list is queried again when the Hub exits.
 * The git button, and the Unity button when there is no Hub, open download pages.
 */
using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using VRC.Core;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    /// <summary>
    /// Checks for a Unity editor of the supported version and for Git, and helps install them.
    /// </summary>
    public class Requirements : StateControllerBase
    {
        public const string HubDownloadUrl = "https://unity.com/download";
        public const string GitDownloadUrl = "https://git-scm.com/downloads";

        RequirementsView _view;
        bool _shown;

        public Requirements(Settings settings, RequirementsView view, StateManager.SharedData data) : base(settings, view, data)
        {
            _view = view;
            _view.OnPathUpdated += OnPathUpdated;
            _view.OnInstallUnityPressed += OnInstallUnityPressed;
            _view.OnRefreshPressed += OnRefreshPressed;
            _view.OnInstallGitPressed += () => Application.OpenURL(GitDownloadUrl);
        }

        /// <summary>
        /// Static and self-contained: it reads the saved settings from disk rather than the
        /// instance's copy.
        /// </summary>
        public static bool RequirementsAreMet()
        {
            return UnityProject.PathIsValidUnityVersion(Settings.Load(null).pathToUnityExe) && GitIsInstalled();
        }

        public static bool GitIsInstalled()
        {
            try
            {
                // git must be on the PATH; if it can't be started, Start throws and the catch
                // gives false.
                using (var git = Process.Start(new ProcessStartInfo("git", "--version") { RedirectStandardOutput = true, UseShellExecute = false }))
                {
                    // Output is drained before waiting, so a full pipe can't keep git from
                    // exiting.
                    git.StandardOutput.ReadToEnd();
                    git.WaitForExit();
                    return git.ExitCode == 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The SDK's Unity version when shared data has one, otherwise the supported version.
        /// </summary>
        string TargetUnityVersion { get { return data.sdkUnityVersion ?? UnityProject.SupportedUnityVersion; } }

        public override void OnEnter()
        {
            base.OnEnter();
            _shown = true;
            CheckRequirements();
        }

        public override void OnExit()
        {
            _shown = false;
            base.OnExit();
        }

        void CheckRequirements()
        {
            // Uses the cached editor list, so the Hub is not run again here.
            var editorFound = UnityEditorList.GetAll(false).Any(UnityProject.PathIsValidUnityVersion);
            var editorChosen = UnityProject.PathIsValidUnityVersion(settings.pathToUnityExe);
            var gitInstalled = GitIsInstalled();
            _view.ShowUnityChoose(editorFound);
            _view.ShowUnityInstall(!editorChosen);
            _view.ShowGitInstall(!gitInstalled);
            _view.SetTargetUnityVersion(TargetUnityVersion);
            // An editor that is found but not chosen is not enough; only the chosen path counts.
            data.RequirementsAreMet = editorChosen && gitInstalled;
            if (data.RequirementsAreMet && _shown)
            {
                // In the next frame, so that a check inside OnEnter lets that transition end first.
                UpdateDelegator.Dispatch(() => TransitionTo(StateManager.State.Welcome));
            }
        }

        void OnPathUpdated(string path)
        {
            settings.pathToUnityExe = path;
            // Each chosen path is recorded only once in unityEditors.
            if (!settings.unityEditors.Contains(path))
            {
                settings.unityEditors.Add(path);
            }
            settings.Save();
            VRCLogger.LogInfo("Using the Unity editor at " + path);
            CheckRequirements();
        }

        void OnRefreshPressed()
        {
            // Forces a fresh Hub query, so a newly installed editor shows up in the list.
            UnityEditorList.GetAll(true);
            _view.Refresh();
            CheckRequirements();
        }

        /// <summary>
        /// Installs the target version through Unity Hub, streaming its output into the install
        /// modal; without the Hub, opens the Hub's download page.
        /// </summary>
        void OnInstallUnityPressed()
        {
            if (!UnityEditorList.HubIsInstalled())
            {
                Application.OpenURL(HubDownloadUrl);
                return;
            }
            _view.ShowInstallModal(true);
            // EnableRaisingEvents must be set for Exited to fire.
            var hub = new Process
            {
                StartInfo = new ProcessStartInfo(settings.pathToUnityHub, $"-- --headless install --version {TargetUnityVersion}")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                },
                EnableRaisingEvents = true
            };
            hub.OutputDataReceived += (sender, args) =>
            {
                // Data is null once the output stream ends.
                if (args.Data != null) _view.AddToModal(args.Data);
            };
            hub.Exited += (sender, args) =>
            {
                // The no-argument WaitForExit also waits until the async output handlers are done,
                // so the last lines reach the modal before it closes.
                hub.WaitForExit();
                // Exited comes on a pool thread, so closing the modal and refreshing are sent to
                // the main thread.
                UpdateDelegator.Dispatch(() =>
                {
                    _view.ShowInstallModal(false);
                    OnRefreshPressed();
                });
            };
            try
            {
                hub.Start();
                hub.BeginOutputReadLine();
            }
            catch (Exception e)
            {
                // If the Hub can't start, the modal opened above is closed again.
                _view.ShowInstallModal(false);
                VRCLogger.LogError("Could not start Unity Hub: " + e.Message);
            }
        }
    }
}
