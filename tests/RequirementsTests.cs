/*
 * Tests the requirements screen that comes before the rest of the app. It covers finding or
 * installing a Unity editor through the Hub, accepting a typed or browsed path, and the download
 * links when git or the Hub is missing. It also checks that the header's navigation reaches each
 * screen once the requirements are met. The settings file is read back to see which editor was
 * saved as pathToUnityExe and which were collected in unityEditors.
 */
using System.IO;
using Xunit;

public class RequirementsTests
{
    const string Req = "requirementsView/";

    [Fact]
    public void InstallThroughTheHubStreamsItsOutputThenMovesOnToWelcome()
    {
        using var app = new AppSession();
        var screen = app.Do("show");
        // A new session has no editor, so only the install section shows, and the header has no
        // navigation yet.
        Assert.Contains("unityInstallHeader: \"Install Unity 2019.4.31f1\"", screen);
        Assert.Contains("buttonInstallUnityText: \"Install Best Unity Editor\"", screen);
        Assert.DoesNotContain("unityChooseSection", screen);
        Assert.DoesNotContain("gitInstallSection", screen);
        Assert.DoesNotContain("NavContainer", screen);
        app.Do($"click {Req}unityInstallSection/buttonInstallUnity");
        // The install's output is streamed into the modal text while the install runs.
        screen = app.ShowUntil("modalText: \"Downloading");
        Assert.Contains("modalHeader: \"Installing...\"", screen);
        Assert.Contains("modalText: \"Downloading 2019.4.31f1", screen);
        // The text shows no escape character, so any terminal escape sequences in the install
        // output are removed. The ordinal comparison matches that control character exactly.
        Assert.DoesNotContain("\u001b", screen, System.StringComparison.Ordinal);
        // When the install finishes, the requirements screen gives way to the welcome screen
        // without another click.
        screen = app.ShowUntil("welcomeView/introText");
        Assert.DoesNotContain(Req, screen);
        Assert.Contains("welcomeView/introText: \"Welcome to the Creator Companion 1.0.0!", screen);
        Assert.Contains("headerView/NavContainer/ProjectsButton", screen);
        // The installed editor lives under the session home at Editors, then the version, then
        // Editor/Unity.exe. It is both chosen and added to the known editors.
        var exe = Path.Combine(app.Home, "Editors", "2019.4.31f1", "Editor", "Unity.exe");
        Assert.Equal(exe, (string)app.Settings()["pathToUnityExe"]);
        Assert.Contains(exe, app.Settings()["unityEditors"].ToObject<string[]>());
    }

    [Fact]
    public void AnEditorIsTakenFromTheHubListTypedOrBrowsedOnlyWhenItIsAUnityExe()
    {
        using var app = new AppSession();
        var other = app.InstallEditor("2020.1.0f1");
        var notUnity = app.Write("Unity/Editor/Other.exe", "");
        // A file not named Unity.exe is refused, and nothing is saved as the editor.
        var screen = app.Show(0.1, $"type {Req}unityPathField {notUnity}", $"click {Req}unityPathUpdateButton");
        Assert.Contains($"The path {notUnity} does not point to a valid Unity.exe", screen);
        Assert.Equal("", (string)app.Settings()["pathToUnityExe"]);
        // A real Unity.exe of another version is saved, yet the install section stays on screen,
        // so the requirements still count as unmet.
        screen = app.Show(0.1, $"clear {Req}unityPathField", $"type {Req}unityPathField {other}", $"click {Req}unityPathUpdateButton");
        Assert.Equal(other, (string)app.Settings()["pathToUnityExe"]);
        Assert.Contains($"{Req}unityInstallSection", screen);
        var valid = app.InstallEditor();
        // The browse button opens a file dialog, which the path string answers. A valid editor
        // moves the app on to the welcome screen.
        screen = app.Show(0.2, $"click {Req}unityPathBrowseButton", valid);
        Assert.Contains("Dialog: Find Unity Editor", screen);
        Assert.Contains("welcomeView/introText", screen);
        Assert.Equal(valid, (string)app.Settings()["pathToUnityExe"]);
        // Both accepted editors are kept, in the order they were accepted.
        Assert.Equal(new[] { other, valid }, app.Settings()["unityEditors"].ToObject<string[]>());
    }

    [Fact]
    public void TheHubsKeptListIsAskedAgainOnRefreshAndTheFoundEditorIsChosen()
    {
        using var app = new AppSession();
        // The first show happens before any editor exists. The editor installed afterwards is
        // found only when refresh asks the Hub again.
        app.Do("show");
        app.InstallEditor();
        var screen = app.Show(0.1, $"click {Req}unityInstallSection/buttonRefreshUnity");
        Assert.Contains("welcomeView/introText", screen);
        Assert.EndsWith(Path.Combine("2019.4.31f1", "Editor", "Unity.exe"), (string)app.Settings()["pathToUnityExe"]);
    }

    [Fact]
    public void WithoutGitOrHubTheInstallButtonsOpenTheDownloadPages()
    {
        using (var app = new AppSession())
        {
            app.MeetRequirements();
            // With PATH set to an empty folder, git can't be found, and only the git section is
            // shown.
            app.Env["PATH"] = app.Dir("empty-path");
            var screen = app.Do("show");
            Assert.Contains($"{Req}gitInstallSection/buttonInstallGit", screen);
            Assert.DoesNotContain($"{Req}unityInstallSection", screen);
            Assert.DoesNotContain("NavContainer", screen);
            Assert.Contains("OpenURL: https://git-scm.com/downloads", app.Do($"click {Req}gitInstallSection/buttonInstallGit"));
        }
        // Without the Hub, the install button's text changes and the click opens the download page
        // instead of installing.
        using (var app = new AppSession(hub: false))
        {
            var screen = app.Do("show");
            Assert.Contains("buttonInstallUnityText: \"Install Hub and Unity\"", screen);
            Assert.DoesNotContain($"{Req}unityChooseSection", screen);
            Assert.Contains("OpenURL: https://unity.com/download", app.Do($"click {Req}unityInstallSection/buttonInstallUnity"));
        }
    }

    [Fact]
    public void HeaderLinksReachTheirScreens()
    {
        using var app = new AppSession();
        app.MeetRequirements();
        const string Nav = "headerView/NavContainer/";
        foreach (var (button, view) in new[] { ("ProjectsButton", "newOrExistingView"), ("NewProjectButton", "chooseTemplateView"), ("SettingsButton", "settingsView"), ("ToolsButton", "toolsView"), ("LogoButton", "welcomeView") })
        {
            // The logo button sits directly under headerView, not inside NavContainer, so its path
            // is built differently.
            Assert.Contains(view + "/", app.Show(0.1, $"click {(button == "LogoButton" ? "headerView/" : Nav)}{button}"));
        }
        // "" cancels the folder dialog, which leaves the app on the projects list.
        var added = app.Show(0.1, $"click {Nav}AddProjectButton", "");
        Assert.Contains("Dialog: Select Unity Project Folder", added);
        Assert.Contains("newOrExistingView/", added);
        foreach (var (button, url) in new[] { ("DocsButton", "https://vcc.docs.vendor.example/"), ("LearnAvatarsButton", "https://docs.vendor.example/docs/avatars-30"), ("LearnUdonButton", "https://docs.vendor.example/docs/getting-started-with-udon"), ("ForumsButton", "https://ask.vendor.example") })
        {
            var screen = app.Show(0.1, $"click {Nav}{button}");
            // Documentation links load inside the app's docs view rather than opening a browser.
            Assert.Contains("WebView: loading " + url, screen);
            Assert.Contains("docsView/", screen);
        }
    }
}
