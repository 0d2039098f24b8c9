/*
 * Runs the package screen for one Unity project: the path, name and SDK-type labels, one
 * PackageItem row per package, action buttons, and a migration log modal. Initialize must run
 * first. It stores the project path and pre-UPM status and wires the buttons. Refresh then
 * rebuilds the rows and passes each row's add, remove and update clicks out through this view's
 * events. The buttons only raise events, and subscribers do the work. Connection status and modal
 * messages are stored first and applied to the UI later through UpdateDelegator.Dispatch.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.Core;
using TMPro;
using VRC.PackageManagement.UI;
using Debug = UnityEngine.Debug;


using System.IO;
using System.Linq;
using VRC.Core;
using VRC.PackageManagement;
using VRC.PackageManagement.FSM;
public class ManageProjectPackagesView : StateViewBase
{
    
    public Text projectPathLabel; 
    public Text projectNameLabel; 
    public Text projectTypeLabel;

    public RectTransform packageListContainer;
    public GameObject vrcPackagesSection;
    public GameObject packageItemPrefab;

    public Button refreshButton;
    public Button openProjectButton;
    public Button bringToFrontButton;
    public Button migrateButton;
    public Button vrcPackagesButton;
    public Button curatedPackagesButton;
    public Button userPackagesButton;
    public Button openFolderButton;

    public Image projectConnectionStatusImage;
    /// <summary>
    /// These tints are applied to projectConnectionStatusImage by RefreshProjectConnectionStatus.
    /// </summary>
    public Color projectConnectedColor = Color.green;
    public Color projectDisconnectedColor = Color.white;

    /// <summary>
    /// Row-level events carry the manifest that a PackageItem row passed up.
    /// </summary>
    public event Action<VRCPackageManifest> OnClickUpdate;
    public event Action<VRCPackageManifest> OnClickAdd;
    public event Action<VRCPackageManifest> OnClickRemove;
    /// <summary>
    /// Raised by the button listeners added in Initialize.
    /// </summary>
    public event Action OnClickRefresh;
    public event Action OnClickOpenProject;
    public event Action OnClickBringToFront;
    public event Action OnClickMigrate;
    public event Action OnClickPackagesVRC;
    public event Action OnClickPackagesCurated;
    public event Action OnAppFocused;
    public event Action OnAppQuit;
    public event Action OnClickOpenFolder;
    public event Action OnClickPackagesUser;

    [Header("Modal")]
    public GameObject modalWindow;
    
    public Text modalText;
    public Text modalHeader;
    
  
    public Graphic packageSubtitleVRC; 
    public Graphic packageSubtitleCurated;
    public Graphic packageSubtitleUser;

    readonly StringBuilder _modalStringBuilder = new StringBuilder();
    
    /// <summary>
    /// AddToModal fills this queue and ProcessQueue drains it. Being a ConcurrentQueue, it accepts
    /// enqueues from several threads.
    /// </summary>
    readonly ConcurrentQueue<string> _queuedMessages = new ConcurrentQueue<string>();

    private bool _modalDirty;
    /// <summary>
    /// The modal keeps only this many of the newest lines and drops older ones first.
    /// </summary>
    private int _maxModalLines = 18;

    private string _projectPath;
    private bool _isPreUPMProject;
    /// <summary>
    /// Becomes true once SetProjectConnectionStatus reports anything. After that, the reported
    /// status decides the buttons instead of a window lookup.
    /// </summary>
    private bool _projectWasConnected;

    private bool _projectIsConnected;
    /// <summary>
    /// Null until ShowMigrationModal creates it, so AddOnMainThread needs ShowMigrationModal to
    /// have run first.
    /// </summary>
    private List<string> _modalLines;

    /// <summary>
    /// Each call adds one more listener per button, and OnHide removes them again. Needs a valid
    /// directory path for the name label.
    /// </summary>
    public void Initialize(string targetProjectPath, bool projectIsConnected)
    {
        projectPathLabel.text = targetProjectPath;
        projectNameLabel.text = new DirectoryInfo(targetProjectPath).Name;
        _projectIsConnected = projectIsConnected;
        _projectWasConnected = false;
        
        _projectPath = targetProjectPath;    
        
        DisableAllSubtitles();

        refreshButton.onClick.AddListener(() => {   OnClickRefresh.Invoke(); }); 
        openProjectButton.onClick.AddListener(() => {   OnClickOpenProject?.Invoke(); }); 
        bringToFrontButton.onClick.AddListener(() => {   OnClickBringToFront?.Invoke(); });
        migrateButton.onClick.AddListener(() => {   OnClickMigrate?.Invoke(); }); 
        openFolderButton.onClick.AddListener(() => {   OnClickOpenFolder?.Invoke(); }); 
        
        // The three source buttons act as tabs. All subtitles are cleared, then only the clicked
        // source's subtitle is enabled before its event is raised.
        vrcPackagesButton.onClick.AddListener(()=> {    DisableAllSubtitles(); packageSubtitleVRC.enabled = true; OnClickPackagesVRC?.Invoke();    });
        curatedPackagesButton.onClick.AddListener(() => {   DisableAllSubtitles(); packageSubtitleCurated.enabled = true; OnClickPackagesCurated?.Invoke();   });
        userPackagesButton.onClick.AddListener(()=> {   DisableAllSubtitles();    packageSubtitleUser.enabled = true; OnClickPackagesUser?.Invoke(); });

        // Pre-UPM projects and projects with no SDK type hide the whole package section and
        // highlight no subtitle. Otherwise the VRC subtitle starts highlighted.
        var unityProject = new VRC.PackageManagement.UnityProject(targetProjectPath);

        var sdkType = unityProject.GetSDKType();
        _isPreUPMProject = VRC.PackageManagement.UnityProject.IsPreUPMProject(targetProjectPath);
        
        if (_isPreUPMProject || sdkType == VRC.PackageManagement.UnityProject.ProjectSDKType.None) {
            VRCLogger.LogInfo("Hiding Package Management for Non-VPM project");
            vrcPackagesSection.gameObject.SetActive(false);
        } else {
            vrcPackagesSection.gameObject.SetActive(true);
            packageSubtitleVRC.enabled = true;
        }
    }

    private void DisableAllSubtitles() {
        packageSubtitleVRC.enabled = false;
        packageSubtitleCurated.enabled = false;
        packageSubtitleUser.enabled = false;
    }
  
    /// <summary>
    /// Unsubscribes each row before destroying it, so the rows no longer call back into this view.
    /// Children without a PackageItem are destroyed too.
    /// </summary>
    void ClearPackageItems()
    {
        foreach (Transform item in packageListContainer.transform)
        {
          
            var packageItem = item.GetComponent<PackageItem>();
            
            if (packageItem != null)
            {
                packageItem.OnClickAdd -= OnAddPackageClicked;
                packageItem.OnClickRemove -= OnRemovePackageClicked;
                packageItem.OnClickUpdate -= OnUpdatePackageClicked;
            }
            
            // Destroy is deferred to the end of the frame, so the loop over the children is not
            // disturbed. Old and new rows briefly coexist within this frame.
            Destroy(item.gameObject);
        }
    }

    /// <summary>
    /// Rebuilds the list from scratch, adding one row per dictionary entry in enumeration order. An
    /// empty dictionary leaves the list empty. Needs Initialize first, because the status refresh
    /// reads _projectPath and _isPreUPMProject.
    /// </summary>
    public void Refresh(Dictionary<string, VRCPackageVersionList> packagesWithVersions, UnityProject project)
    {
        ClearPackageItems();
        
        var sdkType = project.GetSDKType();
        
        // The migrate button is shown only for SDK types that UnityProject reports as migratable.
        migrateButton.gameObject.SetActive(VRC.PackageManagement.UnityProject.ProjectTypeCanBeMigrated(sdkType));
        
        foreach (var keyValuePair in packagesWithVersions)
        {
            var packageItem = Instantiate(packageItemPrefab, packageListContainer).GetComponent<PackageItem>();
            packageItem.Initialize(keyValuePair.Value, project.Provider);
            packageItem.OnClickAdd += OnAddPackageClicked;
            packageItem.OnClickRemove += OnRemovePackageClicked;
            packageItem.OnClickUpdate += OnUpdatePackageClicked;
        }
        
        projectTypeLabel.text = GetLabelForProjectType(sdkType);

        RefreshProjectConnectionStatus();
    }

    /// <summary>
    /// Maps the SDK type to its label. None and any other value not listed fall through to the
    /// unknown label.
    /// </summary>
    string GetLabelForProjectType(VRC.PackageManagement.UnityProject.ProjectSDKType sdkType)
    {
        switch (sdkType)
        {
            case VRC.PackageManagement.UnityProject.ProjectSDKType.Avatar:
                return "Avatar Project";
            case VRC.PackageManagement.UnityProject.ProjectSDKType.World:
                return "Udon World";
            case VRC.PackageManagement.UnityProject.ProjectSDKType.StarterSDK:
                return "VRCSDK Starter Project";
            case VRC.PackageManagement.UnityProject.ProjectSDKType.SDK2:
                return "SDK2 Project - UNSUPPORTED";
            case VRC.PackageManagement.UnityProject.ProjectSDKType.ClassicAvatar:
                return "Legacy SDK3 Avatar Project - Migrate First";     
            case VRC.PackageManagement.UnityProject.ProjectSDKType.ClassicWorld:
                return "Legacy SDK3 World Project - Migrate First";     
            default:
                return "Unknown Project - UNSUPPORTED";
        }
    }

    /// <summary>
    /// Decides which of Open Project and Bring To Front is visible. Pre-UPM projects hide both.
    /// Once a status has been reported, connected shows Bring To Front and disconnected shows Open
    /// Project. Before any report, a found window with a non-zero handle counts as open.
    /// </summary>
    void RefreshProjectConnectionStatus()
    {
        projectConnectionStatusImage.color = _projectIsConnected ?  projectConnectedColor : projectDisconnectedColor;

        if (_isPreUPMProject)
        {
            SetOpenProjectButtonActive(false);
            SetBringToFrontButtonActive(false);
            return;
        }
        
        var unityWindow = VRC.PackageManagement.UnityWindow.GetUnityWindowFromPath(_projectPath);
        
        if (_projectIsConnected || _projectWasConnected)
        {
            // For example, a project reported disconnected after being connected shows Open
            // Project, even if its window still exists.
            SetOpenProjectButtonActive(!_projectIsConnected);
            SetBringToFrontButtonActive(_projectIsConnected);            
            return;
        }
        
        // If null, then the window handle is still not available
        bool hasWindowHandle = unityWindow != null && unityWindow.handle != IntPtr.Zero;
        
        SetOpenProjectButtonActive(!hasWindowHandle);
        SetBringToFrontButtonActive(hasWindowHandle);
    }

    /// <summary>
    /// Unity's overloaded != also treats destroyed objects as null, so a torn-down button is
    /// skipped instead of throwing.
    /// </summary>
    private void SetOpenProjectButtonActive(bool value)
    {
        if (openProjectButton != null && openProjectButton.gameObject != null)
        {
            openProjectButton.gameObject.SetActive(value);            
        }
    }
    
    private void SetBringToFrontButtonActive(bool value)
    {
        if (bringToFrontButton != null && bringToFrontButton.gameObject != null)
        {
            bringToFrontButton.gameObject.SetActive(value);            
        }
    }

    /// <summary>
    /// Records the status and marks it as reported, then applies it through
    /// UpdateDelegator.Dispatch instead of touching the UI here.
    /// </summary>
    public void SetProjectConnectionStatus(bool value)
    {
        _projectIsConnected = value;
        _projectWasConnected = true;
        
        UpdateDelegator.Dispatch(RefreshProjectConnectionStatus);
    }

    /// <summary>
    /// Re-raising row events as view events means subscribers never track individual rows.
    /// </summary>
    void OnAddPackageClicked(VRCPackageManifest package)
    {
        OnClickAdd?.Invoke(package);   
    }

    void OnRemovePackageClicked(VRCPackageManifest package)
    {
        OnClickRemove?.Invoke(package);
    }

    void OnUpdatePackageClicked(VRCPackageManifest package)
    {
        OnClickUpdate?.Invoke(package);
    }

    /// <summary>
    /// RemoveAllListeners clears only runtime listeners, such as those from Initialize. Listeners
    /// set in the Inspector stay.
    /// </summary>
    protected override void OnHide()
    {
        refreshButton.onClick.RemoveAllListeners();
        openProjectButton.onClick.RemoveAllListeners();
        bringToFrontButton.onClick.RemoveAllListeners();
        migrateButton.onClick.RemoveAllListeners();
        vrcPackagesButton.onClick.RemoveAllListeners();
        curatedPackagesButton.onClick.RemoveAllListeners();
        userPackagesButton.onClick.RemoveAllListeners();
        openFolderButton.onClick.RemoveAllListeners();
    }

    /// <summary>
    /// Resets the log even when hiding, and sets the header to "Migrating..." whatever the value.
    /// </summary>
    public void ShowMigrationModal(bool value)
    {
        modalHeader.text = "Migrating...";
        _modalStringBuilder.Clear();
        _modalLines = new List<string>();
        modalWindow.SetActive(value);
    }

    /// <summary>
    /// Several calls made before a drain runs are all handled by that first drain. Any later drains
    /// then find the queue empty.
    /// </summary>
    public void AddToModal(string message)
    {
        _queuedMessages.Enqueue(message);
        
        UpdateDelegator.Dispatch(()=> { ProcessQueue();});
    }

    private void ProcessQueue()
    {
        while (_queuedMessages.TryDequeue(out var message)) {
            AddOnMainThread(message);
        }
    }

    private void AddOnMainThread(string message)
    {
        // When the text component is gone, the message is dropped rather than kept.
        if (modalText == null) {
            return;
        }
        _modalLines.Add(message);
        
        // With the limit of 18, the 19th message leaves 19 lines, so 19 - 18 = 1 oldest line is
        // removed.
        if (_modalLines.Count > _maxModalLines)
        {
            _modalLines.RemoveRange(0, _modalLines.Count - _maxModalLines);
        }

        // Rebuilds the whole visible log each time, one message per line.
        modalText.text = string.Join(Environment.NewLine, _modalLines);
    }
    
    /// <summary>
    /// Raised on both gaining and losing focus, and hasFocus is not passed on.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        OnAppFocused?.Invoke();
    }

    private void OnApplicationQuit()
    {
        OnAppQuit?.Invoke();
    }
}
