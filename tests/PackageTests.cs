/*
 * Tests the project package screen: listing, adding, updating, downgrading, removing, migrating,
 * and failing while the package server is down. Each test starts a VendorServer, points the
 * session at it through VCC_VENDOR_URL, lists one project and opens that project's screen through
 * Enter. Assertions read two things. One is the screen's text dump, where list rows are addressed
 * by index under packageListContainer. The other is the project's files: package folders under
 * Packages and vpm-manifest.json. Package builds package.json text so a test can lay out
 * repository folders by id and version.
 */
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using Xunit;

/// <summary>
/// The project screen's package jobs, against the vendor's server stand-in.
/// </summary>
public class PackageTests
{
    /// <summary>
    /// Tabs is the section that holds the repository tab buttons. Row is the prefix to which each
    /// test adds a row index from 0 and an element name.
    /// </summary>
    const string View = "manageProjectPackagesView/", Tabs = View + "vrcPackagesSection/", Row = Tabs + "packageListContainer/";

    /// <summary>
    /// The vendor URL is set before anything runs so the screen loads its listings from this
    /// server. The result is the output of the closing "show", which is the opened project screen.
    /// </summary>
    static string Enter(AppSession app, string project, VendorServer server)
    {
        app.Env["VCC_VENDOR_URL"] = server.Url;
        app.MeetRequirements();
        app.EditSettings(s => s["userProjects"] = new JArray(project));
        return app.Do("click headerView/NavContainer/ProjectsButton", "click newOrExistingView/projectListContainer/0/selectProjectButton", "show");
    }

    /// <summary>
    /// A package counts as installed when a folder named by its id exists under the project's
    /// Packages folder.
    /// </summary>
    static bool Has(string project, string id) => Directory.Exists(Path.Combine(project, "Packages", id));

    /// <summary>
    /// A missing file reads as "", so a test can assert that a manifest was never written.
    /// </summary>
    static string Read(string project, string file)
    {
        var path = Path.Combine(project, "Packages", file);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    /// <summary>
    /// Every generated package depends on one package at version 1.0.0. The doubled braces in the
    /// interpolated string produce literal JSON braces.
    /// </summary>
    static string Package(string id, string dependency = "com.weldaria.base", string version = "1.0.0") =>
        $"{{\"name\": \"{id}\", \"displayName\": \"{id}\", \"version\": \"{version}\", \"vpmDependencies\": {{\"{dependency}\": \"1.0.0\"}}}}";

    [Fact]
    public void ScreenShowsProjectAndOfficialPackages_DropdownUpdatesAndDowngrades()
    {
        using var server = new VendorServer();
        using var app = new AppSession();
        var p = app.Project("P", "com.weldaria.base");
        var screen = Enter(app, p, server);
        Assert.Contains($"projectPathLabel: \"{p}\"", screen);
        Assert.Contains("projectNameLabel: \"P\"", screen);
        Assert.Contains("projectTypeLabel: \"VRCSDK Starter Project\"", screen);
        Assert.Contains(Row + "0/packageName: \"WeldaRia SDK - Avatars\"", screen);
        Assert.Contains(Row + "0/addButton", screen);
        Assert.Contains(Row + "1/versionLabel: \"1.0.0\"", screen);
        // The dropdown lists newer versions first and preselects index 0, "1.1.0". With 1.0.0
        // installed, the button therefore reads Update.
        Assert.Contains(Row + "1/versionDropdown: [dropdown 0 \"1.1.0\"; options: 0 \"1.1.0\", 1 \"1.0.0\"]", screen);
        Assert.Contains(Row + "1/updateButton: [button \"Update\"]", screen);
        Assert.Contains(Row + "2/packageName: \"WeldaRia SDK - Worlds\"", screen);
        Assert.Contains($"OpenURL: file:///{p}", app.Do($"click {View}openFolderButton"));
        // Update installs 1.1.0. Picking index 1, "1.0.0", which is below the installed version,
        // turns the button into Downgrade.
        screen = app.Do($"click {Row}1/updateButton", $"pick {Row}1/versionDropdown 1", "show");
        Assert.Contains("\"version\": \"1.1.0\"", Read(p, "com.weldaria.base/package.json"));
        Assert.Contains("\"version\": \"1.1.0\"", Read(p, "vpm-manifest.json"));
        Assert.Contains(Row + "1/versionLabel: \"1.1.0\"", screen);
        Assert.Contains(Row + "1/updateButton: [button \"Downgrade\"]", screen);
        // A second click installs the picked 1.0.0, so the folder's package.json goes back.
        app.Do($"click {Row}1/updateButton");
        Assert.Contains("\"version\": \"1.0.0\"", Read(p, "com.weldaria.base/package.json"));
    }

    [Fact]
    public void TabsListTheirRepository_RefreshAndFocusReread_MissingDependencyStopsAdd()
    {
        using var app = new AppSession();
        // Repository folders are laid out as repo/id/version/package.json. Packages in "official"
        // fill the first tab and those in "curated" fill the curated tab.
        app.Write("repos/official/com.x.a/1.0.0/package.json", Package("com.x.a"));
        app.Write("repos/official/com.x.v/1.9.0/package.json", Package("com.x.v", version: "1.9.0"));
        // The dropdown below places 1.10.0 above 1.9.0, so versions are compared by number:
        // compared as text, "1.9.0" would come first.
        app.Write("repos/official/com.x.v/1.10.0/package.json", Package("com.x.v", version: "1.10.0"));
        app.Write("repos/curated/com.x.c/1.0.0/package.json", Package("com.x.c"));
        var user = Path.GetDirectoryName(app.Write("u/package.json", Package("com.x.u")));
        app.EditSettings(s => s["userPackageFolders"] = new JArray(user));
        using var server = new VendorServer("--repos", Path.Combine(app.Home, "repos"));
        var p = app.Project("P", "com.weldaria.base");
        var screen = Enter(app, p, server);
        Assert.Contains(Row + "0/packageName: \"com.x.a\"", screen);
        Assert.Contains(Row + "1/versionDropdown: [dropdown 0 \"1.10.0\"; options: 0 \"1.10.0\", 1 \"1.9.0\"]", screen);
        // com.x.b needs com.x.missing, which no repository holds. After refresh it shows at row 1,
        // between com.x.a and com.x.v, since rows follow id order in these assertions.
        app.Write("repos/official/com.x.b/1.0.0/package.json", Package("com.x.b", "com.x.missing"));
        Assert.Contains(Row + "1/packageName: \"com.x.b\"", app.Do($"click {View}refreshButton", "show"));
        app.Write("repos/official/com.x.d/1.0.0/package.json", Package("com.x.d"));
        // A window focus event rereads the repositories the way refresh does, so com.x.d shows up
        // without a click.
        Assert.Contains(Row + "2/packageName: \"com.x.d\"", app.Do("focus true", "show"));
        var output = app.Do($"click {Row}1/addButton", "show");
        // The add is refused before anything is copied: the error names the dependency that can't
        // be found, no folder appears and the row keeps its add button.
        Assert.Contains("[Error] Could not find com.x.missing 1.0.0, which com.x.b needs", output);
        Assert.Contains(Row + "1/addButton", output);
        Assert.False(Has(p, "com.x.b"));
        Assert.Contains(Row + "0/packageName: \"com.x.c\"", app.Do($"click {Tabs}curatedPackagesButton", "show"));
        // The user tab lists packages from the folders saved in userPackageFolders, and adding one
        // copies its package.json into the project.
        Assert.Contains(Row + "0/packageName: \"com.x.u\"", app.Do($"click {Tabs}userPackagesButton", "show"));
        app.Do($"click {Row}0/addButton");
        Assert.True(File.Exists(Path.Combine(p, "Packages", "com.x.u", "package.json")));
    }

    [Fact]
    public void AddInstallsMissingDependenciesAndRecordsThem_RemoveDeletesPackageAndRecord()
    {
        using var server = new VendorServer();
        using var app = new AppSession();
        var p = app.Project("P", "com.weldaria.base");
        Enter(app, p, server);
        // Adding the first curated package also installs its two missing dependencies and records
        // both in vpm-manifest.json.
        var screen = app.Do($"click {Tabs}curatedPackagesButton", $"click {Row}0/addButton", "show");
        Assert.True(Has(p, "com.weldaria.udonsharp") && Has(p, "com.weldaria.worlds"));
        Assert.Contains("com.weldaria.udonsharp", Read(p, "vpm-manifest.json"));
        Assert.Contains("com.weldaria.worlds", Read(p, "vpm-manifest.json"));
        Assert.Contains(Row + "0/versionLabel: \"1.0.0\"", screen);
        Assert.Contains(Row + "0/removeButton", screen);
        // Remove deletes the package's folder and its manifest entry, and the row goes back to
        // showing an add button.
        screen = app.Do($"click {Row}0/removeButton", "show");
        Assert.False(Has(p, "com.weldaria.udonsharp"));
        Assert.DoesNotContain("udonsharp", Read(p, "vpm-manifest.json"));
        Assert.Contains(Row + "0/addButton", screen);
        // After com.weldaria.base is removed, its row has no installed version, so the update
        // button is hidden.
        screen = app.Do($"click {Tabs}vrcPackagesButton", $"click {Row}1/removeButton", "show");
        Assert.False(Has(p, "com.weldaria.base"));
        Assert.Contains(Row + "1/updateButton: [button (hidden)]", screen);
    }

    [Fact]
    public void MigrateShowsItsLogInTheModalAndMakesALegacyProjectAWorld_ThenNotAgain()
    {
        using var app = new AppSession();
        var repos = app.Dir("repos");
        // The stub repositories are copied into the session's own folder so that a large file can
        // be added to them.
        Utilities.CopyDirectory(AppSession.Stub(Path.Combine("vendor", "repos")), repos);
        // A large package keeps the migration running long enough to see its modal.
        File.WriteAllBytes(Path.Combine(repos, "official", "com.weldaria.worlds", "1.0.0", "big"), RandomNumberGenerator.GetBytes(30000000));
        using var server = new VendorServer("--repos", repos);
        var p = app.Project("P");
        // An empty file at this path is enough for the screen to treat the project as a legacy
        // SDK3 world that must be migrated first.
        app.Write("P/Assets/VRCSDK/Plugins/VRCSDK3.dll", "");
        Assert.Contains("projectTypeLabel: \"Legacy SDK3 World Project - Migrate First\"", Enter(app, p, server));
        app.Do($"click {View}migrateButton");
        var screen = app.ShowUntil("modalText");
        Assert.Contains("modalWindow/modalHeader: \"Migrating...\"", screen);
        Assert.Contains("modalWindow/modalText: \"Removing the legacy SDK in Assets/VRCSDK", screen);
        // The label's change to Udon World marks the end of the migration. By then the modal and
        // the migrate button are gone and the legacy folder has been removed.
        screen = app.ShowUntil("Udon World");
        Assert.DoesNotContain("modalWindow", screen);
        Assert.DoesNotContain("migrateButton", screen);
        Assert.Contains("projectTypeLabel: \"Udon World\"", screen);
        Assert.False(Directory.Exists(Path.Combine(p, "Assets", "VRCSDK")));
        Assert.True(Has(p, "com.weldaria.base"));
        // Migrating the now migrated project again returns false, even with no package providers
        // given.
        Assert.False(new UnityProject(p).Migrate(new IVRCPackageProvider[0]));
    }

    [Fact]
    public void ServerDown_DownloadFailsLeavingTheProject_RefreshListsNothingWithAWarning()
    {
        using var app = new AppSession();
        var p = app.Project("P", "com.weldaria.base");
        // The server is disposed right after the screen loads, so the jobs below meet a stopped
        // server while the screen still shows the earlier listing.
        using (var server = new VendorServer()) Enter(app, p, server);
        // Row 1's update asks for 1.1.0 and row 0's add asks for a package not yet installed; each
        // job reports its own error.
        var output = app.Do($"click {Row}1/updateButton", $"click {Row}0/addButton");
        Assert.Contains("[Error] Could not add com.weldaria.base 1.1.0", output);
        Assert.Contains("[Error] Could not add com.weldaria.avatars 1.0.0", output);
        // The failed update leaves the installed 1.0.0 in place, and neither job writes
        // vpm-manifest.json.
        Assert.Contains("\"version\": \"1.0.0\"", Read(p, "com.weldaria.base/package.json"));
        Assert.False(Has(p, "com.weldaria.avatars"));
        Assert.Equal("", Read(p, "vpm-manifest.json"));
        var screen = app.Do($"click {View}refreshButton", "show");
        // Refresh warns that the repository can't be read, and the tab then lists no rows at all.
        Assert.Contains("[Warning] Could not read the Official repository", screen);
        Assert.DoesNotContain(Row, screen);
    }
}
