/*
 * Drives the app against a local vendor server to cover three areas: the update offer with its
 * download and installer launch, the cases where no update is offered or the download fails, and
 * the links opened from the docs and tools views. WithServer points a session at the server
 * through environment variables and moves the temp folder inside the session home. A downloaded
 * installer can then be found under the home's tmp folder and checked there.
 */
using System.IO;
using Xunit;

public class UpdateDocsToolsTests
{
    /// <summary>
    /// The caller owns and disposes both the returned session and the server.
    /// </summary>
    static AppSession WithServer(VendorServer server)
    {
        var app = new AppSession();
        app.Env["VCC_VENDOR_URL"] = server.Url;
        app.Env["TMPDIR"] = app.Dir("tmp");
        return app;
    }

    [Fact]
    public void ANewerVersionIsOfferedDownloadedAndItsInstallerStarted()
    {
        using var server = new VendorServer();
        using var app = WithServer(server);
        // With the server reachable the config loads, so the startup error seen when the data
        // folder is missing must not appear.
        Assert.DoesNotContain("Could not get WeldaRia SDK Config", app.Do("wait 0.1"));
        Assert.Contains("headerView/UpdateButton", app.ShowUntil("headerView/UpdateButton"));
        var screen = app.Show(0.1, "click headerView/UpdateButton");
        Assert.Contains("modalDialog/header: \"Update Available!\"", screen);
        Assert.Contains("modalDialog/buttonsParent/1: [button \"Ignore for Now\"]", screen);
        // Button 1 dismisses the offer, and closing the dialog must leave no curtain over the
        // header.
        screen = app.Show(0.1, "click modalDialog/buttonsParent/1");
        Assert.DoesNotContain("modalDialog/", screen);
        Assert.DoesNotContain("headerView/curtain", screen);
        // Button 0 accepts the update, which raises the curtain while the installer is fetched and
        // started.
        app.Do("click headerView/UpdateButton", "wait 0.1", "click modalDialog/buttonsParent/0");
        screen = app.ShowUntil("should now quit");
        Assert.Contains("headerView/curtain/curtainText: \"Creator Companion should now quit while Installer Runs.\"", screen);
        // Exactly one .exe must land in the redirected temp folder, and its text ties it to
        // version 1.1.0.
        var installer = Assert.Single(Directory.GetFiles(Path.Combine(app.Home, "tmp"), "*.exe"));
        Assert.Equal("installer stand-in for version 1.1.0\n", File.ReadAllText(installer));
    }

    [Fact]
    public void NoUpdateWithTheServerDownOrAVersionThatDoesNotParseAndAFailedDownloadLowersTheCurtain()
    {
        // No vendor URL is set in this session, so the check must end in a warning and no update
        // button.
        using (var app = new AppSession())
        {
            var screen = app.ShowUntil("Could not check for updates");
            Assert.Contains("[Warning] Could not check for updates", screen);
            Assert.DoesNotContain("headerView/UpdateButton", screen);
        }
        // A latest version that does not parse must be treated as a failed check, not offered as
        // an update.
        using (var server = new VendorServer("--latest", "not-a-version"))
        using (var app = WithServer(server))
        {
            var screen = app.ShowUntil("Could not check for updates");
            Assert.Contains("[Warning] Could not check for updates", screen);
            Assert.DoesNotContain("headerView/UpdateButton", screen);
        }
        // With no installer to download, accepting must log a warning, lower the curtain again and
        // leave no .exe behind.
        using (var server = new VendorServer("--no-installer"))
        using (var app = WithServer(server))
        {
            app.ShowUntil("headerView/UpdateButton");
            // Output from the clicks and from the wait is joined so the warning is found whichever
            // part prints it.
            var screen = app.Do("click headerView/UpdateButton", "wait 0.1", "click modalDialog/buttonsParent/0") + app.ShowUntil("problem while downloading");
            Assert.Contains("[Warning] There was a problem while downloading the update,sorry", screen);
            Assert.DoesNotContain("headerView/curtain", app.Show(0.1));
            Assert.Empty(Directory.GetFiles(Path.Combine(app.Home, "tmp"), "*.exe"));
        }
    }

    [Fact]
    public void DocsAndToolsOpenTheirPages()
    {
        using var app = new AppSession();
        // The navigation buttons only appear once requirements are met, as the startup test shows
        // when they are not.
        app.MeetRequirements();
        var output = app.Show(0.1, "click headerView/NavContainer/ForumsButton", "click docsView/_openInBrowserButton", "click headerView/NavContainer/ToolsButton", "click toolsView/_VRCQuickLauncherButton", "click toolsView/_VRCQuickLauncherLearnMoreButton");
        Assert.Contains("OpenURL: https://ask.vendor.example\n", output);
        // The tool path is built from the app's _Data folder, so only its shape is matched.
        Assert.Matches("OpenURL: file:///.*_Data/../Tools/VRC Quick Launcher/VRC Quick Launcher.exe", output);
        Assert.Contains("OpenURL: https://docs.example/docs/quick-launcher", output);
        Assert.Contains("toolsView/", output);
    }
}
