/*
 * Runs the project screen. On entry it opens the target project from shared data, starts on the
 * official repository and fills the view with that repository's packages, checked against the
 * project. View events add, update or remove packages, switch repository, open the project in the
 * chosen editor or bring its window forward, and start a migration. Missing dependencies are
 * looked up in the official, curated and user repositories, in that order. The view refreshes
 * after repository switches, manual refreshes, app focus while shown and the end of a migration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Serilog.Sinks.Unity3D;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    /// <summary>
    /// The project screen: its packages from the chosen repository, the editor connection, and
    /// migration of legacy projects.
    /// </summary>
    public class ManageProjectPackages : StateControllerBase
    {
        ManageProjectPackagesView _view;
        UnityProject _project;
        /// <summary>
        /// True only between OnEnter and OnExit, so focus events refresh the list only while this
        /// screen is shown.
        /// </summary>
        bool _shown;

        public ManageProjectPackages(Settings settings, ManageProjectPackagesView view, StateManager.SharedData data) : base(settings, view, data)
        {
            _view = view;
            _view.OnClickRefresh += Refresh;
            _view.OnAppFocused += () => { if (_shown) Refresh(); };
            // Add and update make the same call; the version used is whatever package the view
            // passes.
            _view.OnClickAdd += package => _project.AddVPMPackage(package, Providers);
            _view.OnClickUpdate += package => _project.AddVPMPackage(package, Providers);
            _view.OnClickRemove += package => _project.RemoveVPMPackage(package.Id);
            _view.OnClickPackagesVRC += () => ShowPackages(data.providerOfficial);
            _view.OnClickPackagesCurated += () => ShowPackages(data.providerCurated);
            // Each click makes a new user repository from the current folder list and keeps it in
            // shared data for dependency lookups.
            _view.OnClickPackagesUser += () => ShowPackages(data.providerUser = new UserRepo(settings.userPackageFolders));
            _view.OnClickOpenFolder += () => Application.OpenURL("file:///" + _project.ProjectPath);
            _view.OnClickOpenProject += OpenProject;
            _view.OnClickBringToFront += BringToFront;
            _view.OnClickMigrate += Migrate;
            // Matches by folder name only, so projects that share a folder name in different
            // places both match.
            data.OnProjectConnected += result =>
            {
                if (_project != null && result.projectName == ProjectName) _view.SetProjectConnectionStatus(result.isConnected);
            };
        }

        /// <summary>
        /// The last path segment: C:\Projects\MyWorld gives MyWorld.
        /// </summary>
        string ProjectName { get { return new DirectoryInfo(_project.ProjectPath).Name; } }

        /// <summary>
        /// Where missing dependencies are looked up, in this order.
        /// </summary>
        IVRCPackageProvider[] Providers { get { return new[] { data.providerOfficial, data.providerCurated, data.providerUser ?? new UserRepo(settings.userPackageFolders) }; } }

        public override void OnEnter()
        {
            base.OnEnter();
            _shown = true;
            _project = new UnityProject(data.targetProjectPath);
            // Entering always resets the list to the official repository.
            data.provider = data.providerOfficial;
            _view.Initialize(data.targetProjectPath, data.connectedProjects.Contains(ProjectName));
            Refresh();
        }

        public override void OnExit()
        {
            _shown = false;
            base.OnExit();
        }

        void ShowPackages(IVRCPackageProvider provider)
        {
            data.provider = provider;
            Refresh();
        }

        void Refresh()
        {
            // Runs on the main thread and blocks while a remote listing downloads.
            _view.Refresh(data.provider.GetPackagesWithVersions(), _project);
        }

        void OpenProject()
        {
            if (!File.Exists(settings.pathToUnityExe))
            {
                VRCLogger.LogWarning("Choose a Unity editor in the settings before opening a project");
                return;
            }
            VRCLogger.LogInfo("Opening " + _project.ProjectPath);
            var startInfo = new ProcessStartInfo(settings.pathToUnityExe) { UseShellExecute = false };
            // ArgumentList passes the path as one argument even when it contains spaces.
            startInfo.ArgumentList.Add("-projectPath");
            startInfo.ArgumentList.Add(_project.ProjectPath);
            Process.Start(startInfo);
        }

        void BringToFront()
        {
            var window = UnityWindow.GetUnityWindowFromPath(_project.ProjectPath);
            if (window == null)
            {
                VRCLogger.LogWarning("Unity window not found for " + ProjectName);
                return;
            }
            window.BringToFront();
        }

        /// <summary>
        /// Migrates in the background, with the migration's log lines in the modal as they come.
        /// </summary>
        async void Migrate()
        {
            EventHandler<string> toModal = (sender, line) => _view.AddToModal(line);
            _view.ShowMigrationModal(true);
            Unity3DLogEventSink.UnityLogEventHandler += toModal;
            // The project and providers are taken before the await, so the running migration keeps
            // them even if the screen switches project meanwhile.
            var project = _project;
            var providers = Providers;
            try
            {
                await Task.Run(() => project.Migrate(providers));
            }
            finally
            {
                // Runs even when Migrate throws: the log handler is removed, the modal closed and
                // the list refreshed.
                Unity3DLogEventSink.UnityLogEventHandler -= toModal;
                _view.ShowMigrationModal(false);
                Refresh();
            }
        }
    }
}
