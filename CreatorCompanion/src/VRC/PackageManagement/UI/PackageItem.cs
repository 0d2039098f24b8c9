/*
 * Shows one package: its title, its description, the version installed in the project, and a
 * dropdown of every available version. Initialize must run first, with a non-empty version map and
 * the project's package provider, because Refresh and the handlers read the state it stores.
 * Refresh rebuilds the view from the provider. Button clicks raise the add, remove or update
 * events for the owner to act on, then call Refresh again to pick up the new project state. Start
 * wires the button and dropdown listeners, and OnDestroy removes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Semver;
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.FSM.Controllers.Persistent;

namespace VRC.PackageManagement.UI
{
    public class PackageItem : MonoBehaviour
    {
        public Text packageName;

        public Text packageDescription;

        public Text versionLabel;

        public Button addButton;

        public Button removeButton;

        public Dropdown versionDropdown;

        public Button updateButton;

        public Image itemBg;

        [SerializeField]
        private Color _bgDefaultColor = new Color(0.83f, 0.91f, 1f, 0.25f);

        [SerializeField]
        private Color _bgGoodColor = new Color(0.83f, 1f, 0.83f, 0.25f);

        /// <summary>
        /// Manifest of the last entry in _versions; it supplies the id, title and description
        /// shown.
        /// </summary>
        private VRCPackageManifest _packageFromProvider;

        /// <summary>
        /// Manifest installed in the project, or null when the package isn't installed.
        /// </summary>
        private VRCPackageManifest _packageInProject;

        private string _versionInProject;

        /// <summary>
        /// Available versions keyed by version string; the keys are the dropdown labels, and
        /// OnUpdateClicked looks the selection up here.
        /// </summary>
        private Dictionary<string, VRCPackageManifest> _versions;

        private UnityProjectPackageProvider _projectPackages;

        private string _selectedVersion;

        private Text _updateButtonText;

        private Graphic _updateButtonImage;

        [Header("Update Colors")]
        [SerializeField] private ColorBlock updateColors;

        [Header("Downgrade Colors")]
        [SerializeField] private ColorBlock downgradeColors;
        
        public event Action<VRCPackageManifest> OnClickUpdate;

        public event Action<VRCPackageManifest> OnClickAdd;

        public event Action<VRCPackageManifest> OnClickRemove;

        /// <summary>
        /// Initialize the PackageItem.
        /// </summary>
        public void Initialize(IVRCPackageVersionList list, UnityProjectPackageProvider projectPackages)
        {
            // Rejects a null or empty list before any state is set, leaving the item uninitialized
            // and Refresh never called.
            if (list == null || list.versions.Count < 1)
            {
                VRCLogger.LogError("Can't initialize a PackageItem view without a valid Package Version list");
                return;
            }
            if (projectPackages == null)
            {
                VRCLogger.LogError("Can't initialize a PackageItem view without a valid Project Packages list");
                return;
            }
            // The update button's Image and child Text are cached here because ShowUpdate toggles
            // them on every refresh and dropdown change.
            _updateButtonImage = updateButton.GetComponent<Image>();
            _updateButtonText = updateButton.GetComponentInChildren<Text>();
            _projectPackages = projectPackages;
            _versions = list.versions;
            Refresh();
        }

        private void ShowUpdate(bool value)
        {
            _updateButtonText.enabled = value;
            _updateButtonImage.enabled = value;
            // The label reads Update only when the installed version is strictly lower under
            // Version.Parse: installed 1.0.0 with 1.2.0 selected gives Update, and 0.9.0 selected
            // gives Downgrade. An equal or missing installed version also falls through to
            // Downgrade, but callers hide the button in those cases.
            if (_versionInProject != null && Version.Parse(_versionInProject) < Version.Parse(_selectedVersion))
            {
                _updateButtonText.text = "Update";
                _updateButtonText.color = Color.green;
                updateButton.colors = updateColors;
            }
            else
            {
                _updateButtonText.text = "Downgrade";
                _updateButtonText.color = Color.red;
                updateButton.colors = downgradeColors;
            }
        }

        private async void Refresh(bool updatedPackage = false)
        {
            removeButton.gameObject.SetActive(false);
            addButton.gameObject.SetActive(false);
            versionLabel.gameObject.SetActive(false);

            // Hides the update button on every refresh; it only reappears through
            // OnVersionDropdownChange.
            ShowUpdate(false);
            // Takes the last entry in the map's enumeration order, not the highest version; the
            // sorted order is only used for the dropdown below.
            _packageFromProvider = _versions.Last().Value;

            if (_projectPackages.HasPackage(_packageFromProvider.Id))
            {
                itemBg.color = _bgGoodColor;
                removeButton.gameObject.SetActive(true);
                _packageInProject = _projectPackages.GetPackage(_packageFromProvider.Id);
                // Both branches refresh the installed version after _packageInProject is set, so
                // the label and _versionInProject stay in step.
                RefreshProjectVersion();
            }
            else
            {
                itemBg.color = _bgDefaultColor;
                addButton.gameObject.SetActive(true);
                _packageInProject = null;
                RefreshProjectVersion();
            }

            List<Dropdown.OptionData> versionOptions = new List<Dropdown.OptionData>();
            // Ordered ascending by version precedence and each inserted at the front, so the newest
            // version ends up at index 0.
            foreach (KeyValuePair<string, VRCPackageManifest> item in _versions.OrderBy(entry => SemVersion.Parse(entry.Value.version, SemVersionStyles.Any), SemVersion.PrecedenceComparer))
            {
                versionOptions.Insert(0, new Dropdown.OptionData(item.Key));
            }

            // After an update the dropdown keeps its options and current selection; only a full
            // refresh resets it to index 0, the newest version, and re-evaluates the update
            // button.
            if (!updatedPackage)
            {
                versionDropdown.ClearOptions();
                versionDropdown.AddOptions(versionOptions);
                versionDropdown.value = 0;
                OnVersionDropdownChange(0);
            }

            packageName.text = _packageFromProvider.Title;
            packageDescription.text = _packageFromProvider.Description;
        }

        private void RefreshProjectVersion()
        {
            if (_packageInProject == null)
            {
                _versionInProject = null;
                versionLabel.gameObject.SetActive(false);
                return;
            }
            _versionInProject = _packageInProject.Version;
            versionLabel.text = _versionInProject;
            versionLabel.gameObject.SetActive(true);
        }

        private void OnVersionDropdownChange(int newIndex)
        {
            // The dropdown text is the version key, so _selectedVersion can be used directly to
            // index _versions.
            _selectedVersion = versionDropdown.options[newIndex].text;
            // The update button shows only when the package is installed and the selection
            // differs; for example, installed 1.0.0 with 1.0.0 selected hides it.
            var showUpdate = _versionInProject != null && _versionInProject != _selectedVersion;
            ShowUpdate(showUpdate);
        }

        private void Start()
        {
            updateButton.onClick.AddListener(OnUpdateClicked);
            addButton.onClick.AddListener(OnAddClicked);
            removeButton.onClick.AddListener(OnRemoveClicked);
            versionDropdown.onValueChanged.AddListener(OnVersionDropdownChange);
        }

        private void OnAddClicked()
        {
            OnClickAdd?.Invoke(_packageFromProvider);
            // Refresh runs right after the event, so it reflects the add only if the handler has
            // already updated the project package provider by the time Invoke returns.
            Refresh();
        }

        private void OnRemoveClicked()
        {
            OnClickRemove?.Invoke(_packageFromProvider);
            Refresh();
        }

        private void OnUpdateClicked()
        {
            // An unknown selection does nothing, and no event is raised.
            if (_versions.TryGetValue(_selectedVersion, out VRCPackageManifest package))
            {
                OnClickUpdate?.Invoke(package);
                // Passing true keeps the user's dropdown choice in place while the installed
                // version label and the background are refreshed.
                Refresh(true);
            }
        }

        private void OnDestroy()
        {
            addButton.onClick.RemoveAllListeners();
            removeButton.onClick.RemoveAllListeners();
            updateButton.onClick.RemoveAllListeners();
            versionDropdown.onValueChanged.RemoveAllListeners();
        }
    }
}
