/*
 * Shows the saved project list and lets the user add an existing Unity project, remove one, open
 * one or start a new project. The list is rebuilt from settings.userProjects after each change,
 * and every change is saved right away.
 */
using System.IO;
using UnityEngine;
using SFB;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    /// <summary>
    /// The list of the user's projects, kept in settings.userProjects.
    /// </summary>
    public class NewOrExisting : StateControllerBase
    {
        NewOrExistingView _view;

        public NewOrExisting(Settings settings, NewOrExistingView view, StateManager.SharedData data) : base(settings, view, data)
        {
            _view = view;
            _view.newProjectButton.onClick.AddListener(() => TransitionTo(StateManager.State.ChooseTemplate));
            _view.addProjectButton.onClick.AddListener(OnAddProjectClicked);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            RefreshList();
        }

        /// <summary>
        /// Adds the chosen folder when it is a Unity project that is not listed yet.
        /// </summary>
        public void OnAddProjectClicked()
        {
            var response = StandaloneFileBrowser.OpenFolderPanel("Select Unity Project Folder", settings.defaultProjectPath, false);
            // An empty array means the dialog was cancelled.
            if (response.Length == 0) return;
            // Uses the full path without a trailing separator, so C:\P\ and C:\P count as one
            // entry in the check below.
            var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(response[0]));
            // A folder counts as a Unity project only if it has
            // ProjectSettings/ProjectVersion.txt.
            if (!File.Exists(Path.Combine(path, "ProjectSettings", "ProjectVersion.txt")))
            {
                VRCLogger.LogWarning(path + " is not a Unity project");
                return;
            }
            if (settings.userProjects.Contains(path))
            {
                VRCLogger.LogWarning(path + " is already in the list");
                return;
            }
            AddProject(path);
        }

        /// <summary>
        /// No duplicate or project check happens here, so callers must do that first.
        /// </summary>
        public void AddProject(string path)
        {
            settings.userProjects.Add(path);
            settings.Save();
            VRCLogger.LogInfo("Added project " + path);
            RefreshList();
        }

        void RefreshList()
        {
            // Destroy takes effect at the end of the frame, so old and new rows exist side by side
            // until then.
            foreach (Transform row in _view.projectListContainer)
            {
                Object.Destroy(row.gameObject);
            }
            foreach (var path in settings.userProjects)
            {
                var item = Object.Instantiate(_view.projectItemPrefab, _view.projectListContainer).GetComponent<ExistingProjectItem>();
                item.projectButtonLabel.text = new DirectoryInfo(path).Name;
                // Each row captures its own path, because foreach gives a fresh variable on each
                // pass.
                item.selectProjectButton.onClick.AddListener(() =>
                {
                    data.targetProjectPath = path;
                    TransitionTo(StateManager.State.ManageProjectPackages);
                });
                item.removeProjectButton.onClick.AddListener(() =>
                {
                    settings.userProjects.Remove(path);
                    settings.Save();
                    RefreshList();
                });
            }
        }
    }
}
