/*
 * Settings tab, which edits a Settings object given to Refresh and saves it after each change.
 * Refresh must run before the user can interact, because every handler reads _settings. OnShow
 * wires the toolbar, editor dropdown, local-package and window-size controls. Refresh fills the
 * editor dropdown and the local package rows, and hooks the PII toggle. OnHide removes all of
 * these listeners, so a show, refresh and hide cycle leaves no handlers behind. Changes to the
 * local package list go through Settings and then rebuild the rows from
 * Settings.userPackageFolders.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using SFB;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.FSM.Controllers.Persistent;

namespace VRC.PackageManagement.UI
{
    /// <summary>
    /// View for the settings
    /// </summary>
    public class SettingsView : FSM.StateViewBase
    {
        private Settings _settings;

        [SerializeField]
        private Dropdown _unityEditorsDropdown;

        [SerializeField]
        private Button _refreshEditorsButton;

        [SerializeField]
        private Button _settingsButton;

        [SerializeField]
        private Button _logsButton;

        [SerializeField]
        private Button _templatesButton;

        [SerializeField]
        private Toggle _piiToggle;

        [SerializeField]
        private Button _addLocalPackageFolderButton;

        [SerializeField]
        private RectTransform _localPackageListContainer;

        [SerializeField]
        private GameObject _localPackageItemPrefab;

        [SerializeField]
        private Button _windowSizeButton0;
        [SerializeField]
        private Button _windowSizeButton1;
        [SerializeField]
        private Button _windowSizeButton2;
        [SerializeField]
        private Button _windowSizeButton3;

        protected override void OnShow()
        {
            _unityEditorsDropdown.onValueChanged.AddListener(OnUnityEditorSelected);
            #region Toolbar Buttons
            // The toolbar refresh asks for a full editor scan instead of trusting the saved editor
            // list.
            _refreshEditorsButton.onClick.AddListener(() => RefreshEditors(true));
            _settingsButton.onClick.AddListener(() => OpenFileLocation(Settings.DefaultPath));
            // Logs open at the folder that contains the log file, not at the file itself.
            _logsButton.onClick.AddListener(() => OpenFileLocation(Directory.GetParent(VRCLogger.LogPath)?.FullName));
            _templatesButton.onClick.AddListener(() => OpenFileLocation(Templates.Templates.UserTemplatePath));
            #endregion
            _addLocalPackageFolderButton.onClick.AddListener(ShowAddLocalPackagePicker);
            // The four size buttons map to window size indices 0 to 3, which are stored in
            // settings.
            _windowSizeButton0.onClick.AddListener(() => OnWindowSizeSelected(0));
            _windowSizeButton1.onClick.AddListener(() => OnWindowSizeSelected(1));
            _windowSizeButton2.onClick.AddListener(() => OnWindowSizeSelected(2));
            _windowSizeButton3.onClick.AddListener(() => OnWindowSizeSelected(3));
        }

        /// <summary>
        /// Show File Picker for adding a new local package folder
        /// </summary>
        private void ShowAddLocalPackagePicker()
        {
            string[] response = StandaloneFileBrowser.OpenFolderPanel("Select Package Folder", _settings.defaultProjectPath, false);
            // An empty result means the picker returned no folder, so nothing is added.
            if (response.Length == 0)
            {
                return;
            }
            string path = response[0];
            // If the chosen folder is not itself a package, only its immediate subfolders are
            // checked. For example, picking a folder that holds A (a package) and B (not a
            // package) adds A and logs a warning for B.
            if (Utilities.FolderIsVPMPackage(path))
            {
                AddPackage(path);
            }
            else
            {
                VRCLibLogger.LogWarning("Directory " + path + " does not appear to be a valid package, checking subfolders.");
                DirectoryInfo[] directories = new DirectoryInfo(path).GetDirectories();
                if (directories.Length == 0)
                {
                    return;
                }
                foreach (DirectoryInfo dir in directories)
                {
                    if (Utilities.FolderIsVPMPackage(dir.FullName))
                    {
                        AddPackage(dir.FullName);
                    }
                    else
                    {
                        VRCLibLogger.LogWarning("Directory " + dir.FullName + " does not appear to be a valid package");
                    }
                }
            }
        }

        /// <summary>
        /// Add a local package and updated the list
        /// </summary>
        private void AddPackage(string path)
        {
            // The list is rebuilt only when Settings accepts the path; a rejected path leaves the
            // rows unchanged.
            if (_settings.AddLocalPackage(path))
            {
                RefreshLocalPackageList();
            }
            else
            {
                VRCLibLogger.LogWarning("Could not add package from " + path);
            }
        }

        /// <summary>
        /// Update the persistent settings when the dropdown selection has changed
        /// </summary>
        private void OnUnityEditorSelected(int index)
        {
            // Guards against an index beyond the current options, for example a change event
            // arriving while the options list is being replaced.
            if (_unityEditorsDropdown.options.Count <= index)
            {
                VRCLibLogger.LogError($"The Unity Editor with the index {index} was selected, but the dropdown doesn't have that one.");
                return;
            }
            _settings.pathToUnityExe = _unityEditorsDropdown.options[index].text;
            _settings.Save();
            VRCLibLogger.LogInfo("Updated preferred Unity path to " + _settings.pathToUnityExe);
        }

        /// <summary>
        /// Update the window size
        /// </summary>
        private void OnWindowSizeSelected(int index)
        {
            _settings.windowSize = index;
            _settings.Save();
            // The new size is saved before it is applied, and the log reads the size back through
            // Utilities.
            Utilities.ApplyWindowSize();
            VRCLibLogger.LogInfo($"Updated preferred Window size to {Utilities.GetWindowSize()}");
        }

        private void OpenFileLocation(string path)
        {
            // A missing folder is created only when the path is a directory, so the OS has
            // something to open; a missing file path is passed through unchanged.
            if (Utilities.IsPathDirectory(path) && !Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                VRCLibLogger.LogInfo("Created empty directory at " + path);
            }
            // Hands a file URL to the OS, which opens the folder or file with its default handler.
            Application.OpenURL("file:///" + path);
        }

        private void OnPiiToggled(bool value)
        {
            _settings.allowPii = value;
            _settings.Save();
            ShowRestartApplication();
        }

        private async void ShowRestartApplication()
        {
            // Index 0 is the first button, Restart now.
            int response = await Modal.Show("This setting requires a restart to be applied", "Restart now", "Later");
            if (response == 0)
            {
                // Relaunches the app by turning the data folder path into the executable path, so
                // that a data folder such as App_Data maps to App.exe beside it, then quits this
                // instance.
                System.Diagnostics.Process.Start(Application.dataPath.Replace("_Data", ".exe"));
                Application.Quit();
            }
        }

        /// <summary>
        /// Update the view based on the latest settings
        /// </summary>
        public void Refresh(Settings settings)
        {
            _settings = settings;
            RefreshEditors();
            RefreshLocalPackageList();
            // isOn is set before the listener is added, so loading the stored value does not count
            // as a toggle and does not prompt for a restart.
            _piiToggle.isOn = _settings.allowPii;
            // This listener is added on every Refresh and removed only in OnHide, so calling
            // Refresh twice between hides adds it twice.
            _piiToggle.onValueChanged.AddListener(OnPiiToggled);
        }

        /// <summary>
        /// Update the Unity Editors dropdown
        /// </summary>
        private void RefreshEditors(bool forceFullRefresh = false)
        {
            // Saved editors come first; a scan runs only when none of them is still valid.
            var pathList = _settings.unityEditors.Where(path => UnityProject.PathIsValidUnityVersion(path)).ToList();

            if (pathList.Count == 0)
            {
                pathList = UnityEditorList.GetAll(forceFullRefresh).Where(path => UnityProject.PathIsValidUnityVersion(path)).ToList();

                if (pathList.Count == 0)
                {
                    if (!forceFullRefresh)
                    {
                        // If a cached scan finds nothing, it retries once with a forced full scan.
                        // The forced call logs the error instead of recursing again, so the
                        // recursion is at most one level deep.
                        RefreshEditors(forceFullRefresh: true);
                    }
                    else
                    {
                        VRCLibLogger.Log.Error("Could not find any Unity Editors. You'll need to install one before you can use the VCC");
                    }
                    return;
                }
            }
            // Sort followed by Reverse lists the paths in descending string order.
            pathList.Sort();
            pathList.Reverse();
            _unityEditorsDropdown.options = new System.Collections.Generic.List<Dropdown.OptionData>();
            int selectedIndex = -1;
            for (int i = 0; i < pathList.Count; i++)
            {
                var path = pathList[i];
                // Every path here has already passed the same validity filter, so each one is
                // added and the loop index i matches its dropdown index.
                if (UnityProject.PathIsValidUnityVersion(path))
                {
                    _unityEditorsDropdown.options.Add(new Dropdown.OptionData(path));
                    // The saved editor path is matched case-insensitively; when nothing matches,
                    // selectedIndex stays -1.
                    if (!string.IsNullOrWhiteSpace(_settings.pathToUnityExe) && string.Compare(_settings.pathToUnityExe, path, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        selectedIndex = i;
                    }
                }
            }
            if (selectedIndex > -1)
            {
                // Shows the saved choice without raising onValueChanged, so no redundant save is
                // made.
                _unityEditorsDropdown.SetValueWithoutNotify(selectedIndex);
                _unityEditorsDropdown.RefreshShownValue();
            }
            else
            {
                VRCLibLogger.LogWarning("No Editor selected, selecting the first item instead.");
                _unityEditorsDropdown.value = 0;
                _unityEditorsDropdown.RefreshShownValue();
                // Falling back to the first editor also persists it as the preferred path through
                // the normal selection handler.
                OnUnityEditorSelected(0);
            }
        }

        /// <summary>
        /// Update the local package folder list
        /// </summary>
        private void RefreshLocalPackageList()
        {
            // Rows are cleared and invalid folders are pruned from settings before the rebuild, so
            // only surviving folders get a row.
            ClearLocalPackageList();
            _settings.RemoveInvalidPackages();
            foreach (string folder in _settings.userPackageFolders)
            {
                LocalPackageFolderItem item = Instantiate(_localPackageItemPrefab, _localPackageListContainer).GetComponent<LocalPackageFolderItem>();

                DirectoryInfo directoryInfo = new DirectoryInfo(folder);
                string packageName = directoryInfo.Name;
                // The label is the folder name followed by its parent's full path in parentheses;
                // a folder Pkgs/MyPkg shows as MyPkg and then the full Pkgs path.
                item.packageButtonLabel.text = packageName + " (" + directoryInfo.Parent?.FullName + ")";
                // Each lambda captures that iteration's folder, so every row opens and removes its
                // own folder.
                item.selectPackageButton.onClick.AddListener(() => OpenFileLocation(folder));
                item.removePackageButton.onClick.AddListener(() => OnRemovePackageClicked(folder));
            }
        }

        private void OnRemovePackageClicked(string folder)
        {
            // The list is rebuilt only when Settings reports that the folder was removed.
            if (_settings.RemoveLocalPackage(folder))
            {
                RefreshLocalPackageList();
            }
        }

        private void ClearLocalPackageList()
        {
            foreach (Transform row in _localPackageListContainer.transform)
            {
                // Unity's Destroy takes effect at the end of the frame, so the old rows still
                // exist while the new ones are being instantiated.
                Destroy(row.gameObject);
            }
        }

        protected override void OnHide()
        {
            _unityEditorsDropdown.onValueChanged.RemoveAllListeners();
            _refreshEditorsButton.onClick.RemoveAllListeners();
            _settingsButton.onClick.RemoveAllListeners();
            _logsButton.onClick.RemoveAllListeners();
            _templatesButton.onClick.RemoveAllListeners();
            _addLocalPackageFolderButton.onClick.RemoveAllListeners();
            _windowSizeButton0.onClick.RemoveAllListeners();
            _windowSizeButton1.onClick.RemoveAllListeners();
            _windowSizeButton2.onClick.RemoveAllListeners();
            _windowSizeButton3.onClick.RemoveAllListeners();
            _piiToggle.onValueChanged.RemoveAllListeners();
        }
    }
}
