/*
 * Handles the Unity editor and Git prerequisite screen. Editor paths come from a dropdown of
 * detected installs, a typed path or a file browser. Each is checked to be an existing file named
 * Unity.exe before OnPathUpdated is raised. Install and refresh buttons only raise events for
 * other code to act on. A modal shows install output, keeping at most 18 lines and honouring ANSI
 * "move up and clear" prefixes that overwrite earlier lines. Listeners follow Unity's
 * OnEnable/OnDisable rather than OnShow/OnHide.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.FSM;
using Debug = UnityEngine.Debug;
using Application = UnityEngine.Application;
using System.IO;
using System.Linq;
using SFB;
using VRC.Core;

namespace VRC.PackageManagement.UI
{
    
    public class RequirementsView : StateViewBase
    {
        public GameObject unityChooseSection;
        public InputField unityPathField;
        public Button unityPathUpdateButton;
        public Button unityPathBrowseButton;
        public Dropdown unityPathDropdown;

        public GameObject unityInstallSection;
        public GameObject gitInstallSection;

        public Button buttonInstallUnity;
        public Text buttonInstallUnityText;
        public Button buttonRefreshUnity;
        public Button buttonInstallGit;
        public Button buttonRefreshGit;
        public Text unityInstallHeader;

        public GameObject modalWindow;
        public Text modalText;
        public Text modalHeader;
        /// <summary>
        /// Oldest lines are dropped once the modal holds more than this many.
        /// </summary>
        private int _maxModalLines = 18;

        /// <summary>
        /// Created only by ShowInstallModal when the modal is inactive. AddOnMainThread needs it
        /// non-null, so ShowInstallModal must run before the first message.
        /// </summary>
        List<string> _modalLines;

        public event Action<string> OnPathUpdated;

        public event Action OnInstallUnityPressed;
        public event Action OnRefreshPressed;
        public event Action OnInstallGitPressed;

        void Start()
        {
            Refresh();
        }

        void OnEnable()
        {
            unityPathUpdateButton.onClick.AddListener(OnUpdateClicked);
            unityPathBrowseButton.onClick.AddListener(OnBrowseClicked);
            unityPathDropdown.onValueChanged.AddListener(OnDropdownChanged);
            buttonInstallUnity.onClick.AddListener(() => { OnInstallUnityPressed?.Invoke(); });
            buttonRefreshUnity.onClick.AddListener(() => { OnRefreshPressed?.Invoke(); });
            buttonInstallGit.onClick.AddListener(() => { OnInstallGitPressed?.Invoke(); });
            buttonRefreshGit.onClick.AddListener(() => { OnRefreshPressed?.Invoke(); });

        }

        /// <summary>
        /// Lists detected editors without waiting for the Hub. Only paths that UnityProject accepts
        /// as a valid version are kept. When any remain, the first one is applied directly, which
        /// raises OnPathUpdated if it is a real Unity.exe.
        /// </summary>
        public void Refresh()
        {
            var foundVersions = UnityEditorList.GetAll(waitForHubToStart: false);

            // A new options list replaces the old one, so repeated refreshes do not duplicate
            // entries.
            unityPathDropdown.options = new List<Dropdown.OptionData>();

            foreach (var path in foundVersions)
            {
                if (UnityProject.PathIsValidUnityVersion(path))
                {
                    unityPathDropdown.options.Add(new Dropdown.OptionData(path));
                }
            }

            if (unityPathDropdown.options.Count > 0)
            {
                OnDropdownChanged(0);
            }

            // show the [Install Unity] or [Install Hub and Unity] label
            if (UnityEditorList.HubIsInstalled())
            {
                buttonInstallUnityText.text = "Install Best Unity Editor";
            }
            else
            {
                buttonInstallUnityText.text = "Install Hub and Unity";
            }
        }

        public void ShowUnityChoose(bool value)
        {
            unityChooseSection.SetActive(value);
        }

        public void ShowUnityInstall(bool value)
        {
            unityInstallSection.SetActive(value);
        }

        public void ShowGitInstall(bool value)
        {
            gitInstallSection.SetActive(value);
        }

        /// <summary>
        /// Replaces the placeholder in the header's current text. After the first call the
        /// placeholder is gone, so later calls change nothing.
        /// </summary>
        public void SetTargetUnityVersion(string value)
        {
            unityInstallHeader.text = unityInstallHeader.text.Replace("{VERSION}", value);
        }

        /// <summary>
        /// Named handlers can be removed one by one, but the lambdas added in OnEnable cannot, so
        /// those buttons lose all their listeners.
        /// </summary>
        void OnDisable()
        {
            unityPathUpdateButton.onClick.RemoveListener(OnUpdateClicked);
            unityPathBrowseButton.onClick.RemoveListener(OnBrowseClicked);
            unityPathDropdown.onValueChanged.RemoveListener(OnDropdownChanged);

            buttonInstallUnity.onClick.RemoveAllListeners();
            buttonRefreshUnity.onClick.RemoveAllListeners();
            buttonInstallGit.onClick.RemoveAllListeners();
            buttonRefreshGit.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// The header is reset on every call. The line buffer is reset only when the modal was
        /// hidden beforehand, so reopening an open modal keeps its lines.
        /// </summary>
        public void ShowInstallModal(bool value)
        {
            modalHeader.text = "Installing...";
            if (!modalWindow.activeSelf)
            {
                _modalLines = new List<string>();
            }
            modalWindow.SetActive(value);
        }

        /// <summary>
        /// Hands the update to UpdateDelegator.Dispatch, so the line list and UI text are changed
        /// inside AddOnMainThread rather than by the caller.
        /// </summary>
        public void AddToModal(string message)
        {
            UpdateDelegator.Dispatch(() => AddOnMainThread(message));
        }
        
        void AddOnMainThread(string message)
        {
            // remove last line if the message has clear previous lines   
            if (message.StartsWith("\x1b[3A\x1b[0J")) // clear 3 lines
            {
                // Each prefix, ESC[nA ESC[0J, is exactly 8 characters, so Substring(8) strips it.
                // For example, "\x1b[2A\x1b[0Jdone" with 5 lines held drops the last 2 and adds
                // "done", leaving 4 lines. With fewer lines held than the prefix clears,
                // RemoveRange throws.
                message = message.Substring(8);
                _modalLines.RemoveRange(_modalLines.Count - 3, 3);
            }
            else if (message.StartsWith("\x1b[2A\x1b[0J")) // clear 2 lines
            {
                message = message.Substring(8);
                _modalLines.RemoveRange(_modalLines.Count - 2, 2);
            }
            else if (message.StartsWith("\x1b[1A\x1b[0J")) // clear 1 line
            {
                message = message.Substring(8);
                _modalLines.RemoveRange(_modalLines.Count - 1, 1);
            }

            _modalLines.Add(message);
            // Trims from the front: 19 lines with a maximum of 18 removes the single oldest line.
            if (_modalLines.Count > _maxModalLines)
            {
                _modalLines.RemoveRange(0, _modalLines.Count - _maxModalLines);
            }
            modalText.text = string.Join(Environment.NewLine, _modalLines);
        }

        /// <summary>
        /// Each option's text is the editor path itself, so the selected index maps straight to a
        /// path.
        /// </summary>
        void OnDropdownChanged(int newValue)
        {
            UpdatePathIfValid(unityPathDropdown.options[newValue].text);
        }

        void OnUpdateClicked()
        { 
            UpdatePathIfValid(unityPathField.text);
        }

        void OnBrowseClicked()
        {
            // Opens at Program Files, filters to exe files and allows a single selection.
            // Cancelling yields an empty array, which returns early.
            String[] paths = StandaloneFileBrowser.OpenFilePanel("Find Unity Editor", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"exe", false);

            if (paths.Length == 0)
                return;

            UpdatePathIfValid(paths[0]);
        }

        /// <summary>
        /// Invalid paths only log a warning, and subscribers hear nothing.
        /// </summary>
        private void UpdatePathIfValid(string path)
        {
            if (IsPathValidUnityExe(path))
            {
                OnPathUpdated?.Invoke(path);
            }
            else
            {
                VRCLogger.LogWarning("The path " + path + " does not point to a valid Unity.exe");
            }
        }

        /// <summary>
        /// The file must exist and its name must match "Unity.exe" exactly, case included;
        /// "unity.exe" is rejected.
        /// </summary>
        private bool IsPathValidUnityExe(string path)
        {
            return File.Exists(path) && string.Compare(Path.GetFileName(path), "Unity.exe", StringComparison.Ordinal) == 0;
        }
    }
}
