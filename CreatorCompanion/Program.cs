// The start program: it does the host's part, as the app's scene would. It builds StateManager
// with each view that it names, the prefabs and the hidden overlays, then runs the player.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.UI;

/// <summary>
/// Main builds the scene once and then hands standard input to the player. BuildScene can also be
/// called on its own, and passes its writer to Player.Reset.
/// </summary>
public static class Program
{
    /// <summary>
    /// The value that Player.Run returns becomes the process exit code.
    /// </summary>
    public static int Main(string[] args)
    {
        // Runs first, so StateManager and its views exist before any input is read.
        BuildScene();
        return Player.Run(Console.In);
    }

    /// <summary>
    /// Builds the scene and activates it; StateManager starts in the next frame.
    /// </summary>
    public static StateManager BuildScene(TextWriter output = null)
    {
        // Player.Reset runs before any object is made, and it gets output as given, null included.
        Player.Reset(output);
        var root = new GameObject("StateManager");
        // The root is deactivated before StateManager is added, so Unity holds back its Awake and
        // OnEnable until the root is activated at the end, after every view part and overlay is
        // set up.
        root.SetActive(false);
        var stateManager = root.AddComponent<StateManager>();
        // Fill runs on the inactive root, while StateManager has not started yet.
        Player.Fill(root);

        AddToPrefab<PackageItem>(stateManager.manageProjectPackagesView.packageItemPrefab);
        AddToPrefab<ExistingProjectItem>(stateManager.newOrExistingView.projectItemPrefab);
        var templateButton = stateManager.chooseTemplateView.templateButtonPrefab;
        AddToPrefab<Button>(templateButton);
        templateButton.AddComponent<Image>();
        new GameObject("Text").AddComponent<Text>().transform.SetParent(templateButton.transform);
        // The local package item prefab is a non-public instance field of SettingsView, so it is
        // read through reflection. If that field is renamed, GetField gives null and GetValue
        // throws.
        var localPackagePrefab = typeof(SettingsView).GetField("_localPackageItemPrefab", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        AddToPrefab<LocalPackageFolderItem>((GameObject)localPackagePrefab.GetValue(stateManager.settingsView));

        var header = stateManager.headerView;
        // Moves each header button under the nav container, so they become its children in the
        // hierarchy.
        Place(header.NavContainer, header.ProjectsButton, header.AddProjectButton, header.NewProjectButton, header.DocsButton, header.ExploreButton,
            header.SettingsButton, header.LearnUdonButton, header.LearnAvatarsButton, header.ForumsButton, header.ToolsButton);
        Place(header.curtain.gameObject, header.curtainText);
        var requirements = stateManager.requirementsView;
        Place(requirements.unityChooseSection, requirements.unityPathDropdown);
        Place(requirements.unityInstallSection, requirements.unityInstallHeader, requirements.buttonInstallUnity, requirements.buttonInstallUnityText, requirements.buttonRefreshUnity);
        Place(requirements.gitInstallSection, requirements.buttonInstallGit, requirements.buttonRefreshGit);
        Place(requirements.modalWindow, requirements.modalHeader, requirements.modalText);
        var packages = stateManager.manageProjectPackagesView;
        Place(packages.vrcPackagesSection, packages.vrcPackagesButton, packages.curatedPackagesButton, packages.userPackagesButton, packages.packageListContainer);
        Place(packages.modalWindow, packages.modalHeader, packages.modalText);
        stateManager.modalDialog.gameObject.AddComponent<Canvas>();
        // Every curtain, both modal windows and the dialog are hidden before activation, so none
        // of them is showing when StateManager starts.
        stateManager.headerView.curtain.gameObject.SetActive(false);
        stateManager.newProjectSetupView.curtain.gameObject.SetActive(false);
        stateManager.requirementsView.modalWindow.SetActive(false);
        stateManager.manageProjectPackagesView.modalWindow.SetActive(false);
        stateManager.modalDialog.gameObject.SetActive(false);
        stateManager.requirementsView.unityInstallHeader.text = "Install Unity {VERSION}";

        // Activating the root runs Awake and OnEnable of StateManager now; its Start follows
        // before its first Update.
        root.SetActive(true);
        return stateManager;
    }

    /// <summary>
    /// Puts the parts inside the section that holds them in the scene.
    /// </summary>
    static void Place(GameObject section, params Component[] parts)
    {
        // Each part keeps its world position, because SetParent is called without a second
        // argument.
        foreach (var part in parts)
        {
            part.transform.SetParent(section.transform);
        }
    }

    /// <summary>
    /// The component is added before Fill, so Fill works on the prefab with it already in place.
    /// </summary>
    static void AddToPrefab<T>(GameObject prefab) where T : Component
    {
        prefab.AddComponent<T>();
        Player.Fill(prefab);
    }
}
