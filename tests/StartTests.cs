/*
 * Checks startup when the app home has lost its data folder. The config error must appear, and the
 * requirements screen must show with the header logo and footer readout but no navigation or other
 * views. A UI state must be saved and exactly one log file written. Also checks that
 * StateManager.RemoteFileExists is true only for a URL the local server answers.
 */
using System.IO;
using VRC.PackageManagement.FSM;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartInAHomeWithoutItsDataFolderShowsRequirementsWithHeaderAndFooterAndSavesStateThere()
    {
        using var app = new AppSession();
        Directory.Delete(Path.Combine(app.Home, "data"), true);
        Assert.Contains("Could not get WeldaRia SDK Config", app.Do("wait 0.1"));
        var screen = app.ShowUntil("footerView/readout/_field");
        Assert.Contains("requirementsView/", screen);
        Assert.Contains("headerView/LogoButton", screen);
        Assert.Contains("footerView/readout/_field", screen);
        Assert.DoesNotContain("headerView/NavContainer", screen);
        foreach (var hidden in new[] { "welcomeView", "settingsView", "newOrExistingView", "chooseTemplateView", "manageProjectPackagesView", "docsView", "toolsView", "newProjectSetupView", "modalDialog" })
        {
            Assert.DoesNotContain(hidden + "/", screen);
        }
        Assert.Equal(8, (int)app.Settings()["lastUIState"]);
        Assert.Single(Directory.GetFiles(Path.Combine(app.AppFolder, "Logs")));
    }

    [Fact]
    public void RemoteFileExistsOnlyWhenTheUrlAnswers()
    {
        using var server = new VendorServer();
        Assert.True(StateManager.RemoteFileExists(server.Url + "/api/1/config"));
        Assert.False(StateManager.RemoteFileExists(server.Url + "/api/1/missing"));
        // Nothing listens on loopback port 9 here, so the failed connection must yield false
        // rather than throw.
        Assert.False(StateManager.RemoteFileExists("http://127.0.0.1:9/api/1/config"));
    }
}
