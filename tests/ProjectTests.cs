/*
 * Tests the projects list, adding existing projects, choosing a template and the new-project
 * setup. App makes a session that has met the requirements and whose userProjects holds the named
 * project folders in order. Listed reads that saved list back from the settings file. Commands are
 * a verb and an element path. A plain path string after a click that opens a folder dialog answers
 * that dialog, and "" cancels it.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class ProjectTests
{
    /// <summary>
    /// L and S are element path prefixes. Add, Projects and New are whole click commands reused in
    /// sequences.
    /// </summary>
    const string L = "newOrExistingView/projectListContainer/", S = "newProjectSetupView/", Add = "click newOrExistingView/addProjectButton",
        Projects = "click headerView/NavContainer/ProjectsButton", New = "click headerView/NavContainer/NewProjectButton";

    static AppSession App(params string[] listed)
    {
        var app = new AppSession();
        app.MeetRequirements();
        // Each name becomes a project folder under the session home, saved in the order given, so
        // row indexes match argument positions.
        app.EditSettings(s => s["userProjects"] = new JArray(listed.Select(n => app.Project(n))));
        return app;
    }

    static string[] Listed(AppSession app) => app.Settings()["userProjects"].ToObject<string[]>();

    // Rows by folder name; select opens the project, remove keeps the folder, New Project opens templates.
    [Fact]
    public void ListSelectsRemovesAndStartsNewProject()
    {
        using var app = App("P1", "P2");
        var s = app.Show(0, Projects);
        Assert.Contains(L + "0/projectButtonLabel: \"P1\"", s);
        Assert.Contains(L + "1/projectButtonLabel: \"P2\"", s);
        // Row 1 is P2, and selecting it opens that project's package screen with its full path.
        Assert.Contains($"manageProjectPackagesView/projectPathLabel: \"{app.Home}/P2\"", app.Show(0, $"click {L}1/selectProjectButton"));
        s = app.Show(0, Projects, $"click {L}0/removeProjectButton");
        // Removing P1 from the list changes only the saved settings; the assertion after it shows
        // the folder itself remains.
        Assert.Equal(new[] { app.Home + "/P2" }, Listed(app));
        Assert.DoesNotContain("\"P1\"", s);
        Assert.True(Directory.Exists(app.Home + "/P1"));
        Assert.Contains("chooseTemplateView/newWorldButton", app.Show(0, "click newOrExistingView/newProjectButton"));
    }

    // The list's add button and Header's Add Project; no project, a listed one and a cancel add nothing.
    [Fact]
    public void AddsExistingProjectOnce()
    {
        using var app = App();
        string p1 = app.Project("P1"), p2 = app.Project("P2"), no = app.Dir("NoUnity");
        // p1 is added. p1 with a trailing "/" is then refused as already listed, so paths are
        // compared without that slash. The folder without a Unity project is refused, and ""
        // cancels.
        var s = app.Do(Projects, Add, p1, Add, p1 + "/", Add, no, Add, "");
        Assert.Contains(p1 + " is already in the list", s);
        Assert.Contains(no + " is not a Unity project", s);
        Assert.Equal(new[] { p1 }, Listed(app));
        // The header's Add Project does the same job and appends p2 as row 1.
        Assert.Contains(L + "1/projectButtonLabel: \"P2\"", app.Show(0, "click headerView/NavContainer/AddProjectButton", p2));
        Assert.Equal(new[] { p1, p2 }, Listed(app));
    }

    // Four official buttons and user templates with a manifest; choosing one opens its setup.
    [Fact]
    public void ListsTemplatesAndChoosesOne()
    {
        using var app = App();
        // A user template needs a package.json, and its displayName is the label shown on the
        // template's button.
        app.Write(Path.Combine(app.AppFolder, "Templates", "Mine", "package.json"), "{\"displayName\": \"Mine T\"}");
        // A template folder with no manifest is reported with an empty name, hence the double
        // space in the message, and it gets no button.
        var bad = app.Dir(app.AppFolder, "Templates", "Bad");
        var s = app.Do(New, "show");
        foreach (var b in new[] { "World", "Avatar", "Base", "UdonSharp" }) Assert.Contains($"chooseTemplateView/new{b}Button: [button]", s);
        Assert.Contains("Could not load manifest for template  at " + bad, s);
        Assert.Contains("userTemplateContainer/0: [button \"Mine T\"]", s);
        Assert.DoesNotContain("userTemplateContainer/1", s);
        Assert.Contains(S + "projectTemplateText: \"Mine T\"", app.Show(0, "click chooseTemplateView/userTemplateContainer/0"));
    }

    // Defaults, the path kept up to date, the name filter; an empty name or an existing target makes nothing.
    [Fact]
    public void SetupKeepsPathAndRefusesBadTargets()
    {
        using var app = App();
        // d is the default project folder; f is a folder chosen in the dialog; taken is an
        // existing folder inside f.
        string d = app.Home + "/Projects", f = app.Dir("Else"), taken = app.Dir("Else", "Taken");
        var s = app.Show(0, New, "click chooseTemplateView/newWorldButton");
        Assert.Contains(S + "projectNameField: [input \"New Project\"]", s);
        Assert.Contains(S + $"projectFolderField: [input \"{d}\"]", s);
        Assert.Contains(S + $"projectPathText: \"{d}/New Project\"", s);
        Assert.Contains(S + "projectTemplateText: \"World Project\"", s);
        // The typed name "Ta*k/e!n" loses its '*', '/' and '!' characters and becomes "Taken", so
        // the path shown is exactly the existing folder.
        s = app.Show(0, $"click {S}chooseFolderButton", f, $"clear {S}projectNameField", $"type {S}projectNameField Ta*k/e!n");
        Assert.Contains(S + $"projectPathText: \"{taken}\"", s);
        Assert.Contains(taken + " exists already", app.Do($"click {S}makeProjectButton"));
        Assert.Contains("needs a name", app.Do($"clear {S}projectNameField", $"click {S}makeProjectButton"));
        // Neither refusal creates anything: taken stays empty, and f holds only taken.
        Assert.Empty(Directory.GetFileSystemEntries(taken));
        Assert.Single(Directory.GetFileSystemEntries(f));
    }

    // Copies the template, installs its packages from the vendor, lists the project and opens it.
    [Fact]
    public void MakesProjectFromTemplate()
    {
        using var v = new VendorServer();
        using var app = App();
        // The template's packages are fetched from the VendorServer at this URL.
        app.Env["VCC_VENDOR_URL"] = v.Url;
        string f = app.Dir("Else"), p = f + "/New Project";
        app.Do(New, "click chooseTemplateView/newUdonSharpButton", $"click {S}chooseFolderButton", f, $"click {S}makeProjectButton");
        // The make runs on its own, so the test waits for the log line that announces the new
        // project before checking it.
        app.WaitFor("Added project " + p);
        Assert.Contains($"manageProjectPackagesView/projectPathLabel: \"{p}\"", app.Show(0));
        Assert.True(File.Exists(p + "/ProjectSettings/ProjectVersion.txt"));
        // All three packages of the UdonSharp template are installed into the new project.
        foreach (var id in new[] { "udonsharp", "worlds", "base" }) Assert.True(File.Exists($"{p}/Packages/com.weldaria.{id}/package.json"));
        Assert.Equal(new[] { p }, Listed(app));
        // The folder chosen for this project becomes the default for the next one.
        Assert.Equal(f, (string)app.Settings()["defaultProjectPath"]);
    }
}
