/*
 * Tests the settings screen: the editor dropdown, package folders, folder buttons, window size and
 * the PII toggle. It also checks log cleanup at start and an editor index outside the list. Most
 * tests drive an AppSession and read its settings file back. The last one builds the scene in this
 * process through Program.BuildScene and calls the private OnUnityEditorSelected by reflection, to
 * pass an index the dropdown doesn't hold.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VRC.PackageManagement.UI;
using Xunit;

public class SettingsTests
{
    const string View = "settingsView/";
    const string Open = "click headerView/NavContainer/SettingsButton";

    [Fact]
    public void EditorsAreListedNewestFirstAndTheChosenOneIsSaved()
    {
        using var app = new AppSession();
        var a = app.MeetRequirements();
        // z is a copy of the same editor file under a 2019.4.31f1 folder, so it is accepted as a
        // second editor.
        var z = Path.Combine(app.Dir("z", "2019.4.31f1", "Editor"), "Unity.exe");
        File.Copy(a, z);
        app.EditSettings(s => s["unityEditors"] = new JArray(a, z, "/gone/Unity.exe"));
        var screen = app.Show(0.1, Open);
        // z is listed before a, and the missing "/gone" entry is dropped. The saved editor a stays
        // selected at index 1.
        Assert.Contains($"_unityEditorsDropdown: [dropdown 1 \"{a}\"; options: 0 \"{z}\", 1 \"{a}\"]", screen);
        app.Do($"pick {View}_unityEditorsDropdown 0");
        Assert.Equal(z, (string)app.Settings()["pathToUnityExe"]);
        File.Delete(z);
        // After z is deleted, refresh lists only a, and the saved choice falls back to a.
        screen = app.Show(0.1, $"click {View}_refreshEditorsButton");
        Assert.Contains($"options: 0 \"{a}\"]", screen);
        Assert.Equal(a, (string)app.Settings()["pathToUnityExe"]);
    }

    [Fact]
    public void WithoutSavedEditorsTheHubIsAskedAgain()
    {
        using var app = new AppSession();
        app.MeetRequirements();
        // The Hub lookup is pointed at an empty folder, and the first show runs while the folder
        // is still empty.
        app.Env["UNITYHUB_EDITORS_PATH"] = app.Dir("hub");
        app.Do("show");
        var fromHub = Path.Combine(app.Dir("hub", "2019.4.31f1", "Editor"), "Unity.exe");
        File.Copy(AppSession.Stub("Unity.exe"), fromHub);
        // Opening settings lists the editor copied in after that first show, so the Hub is asked
        // again when settings opens.
        Assert.Contains($"options: 0 \"{fromHub}\"]", app.Show(0.1, Open));
    }

    [Fact]
    public void PackageFoldersAreAddedOnceListedOpenedAndRemoved()
    {
        using var app = new AppSession();
        app.MeetRequirements();
        var a = Path.GetDirectoryName(app.Write("pk/a/package.json", "{\"name\": \"com.x.a\", \"version\": \"1.0.0\"}"));
        var c = Path.GetDirectoryName(app.Write("pk/b/c/package.json", "{\"name\": \"com.x.c\", \"version\": \"1.0.0\"}"));
        app.Write("pk/b/d/package.json", "{\"name\": \"com.x.d\"}");
        var add = $"click {View}_addLocalPackageFolderButton";
        // a is added. pk/b is then added, and its child c is taken while d, which has no version,
        // is reported. Adding a again is refused, and the empty folder adds nothing.
        var output = app.Show(0.1, Open, add, a, add, Path.GetDirectoryName(c), add, a, add, app.Dir("empty"));
        Assert.Contains($"Directory {Path.GetDirectoryName(c)}/d does not appear to be a valid package", output);
        Assert.Contains($"Could not add package from {a}", output);
        // A listed folder is labelled with its folder name and the folder that was added, in
        // brackets.
        Assert.Contains("_localPackageListContainer/1/packageButtonLabel: \"c (" + Path.GetDirectoryName(c) + ")\"", output);
        Assert.Equal(new[] { a, c }, app.Settings()["userPackageFolders"].ToObject<string[]>());
        Assert.Contains("OpenURL: file:///" + a, app.Do($"click {View}_localPackageListContainer/0/selectPackageButton"));
        app.Do($"click {View}_localPackageListContainer/0/removePackageButton");
        Assert.Equal(new[] { c }, app.Settings()["userPackageFolders"].ToObject<string[]>());
        // Once c's folder is deleted, reopening settings drops it from the saved list.
        Directory.Delete(c, true);
        app.Do(Open);
        Assert.Empty(app.Settings()["userPackageFolders"]);
    }

    [Fact]
    public void ButtonsOpenTheirFoldersAndSaveTheirSettings()
    {
        using var app = new AppSession();
        app.MeetRequirements();
        // The window-size button saves 2, shown as (1600, 900), and brings up a dialog whose
        // second button reads Later. The toggle saves allowPii as true.
        var output = app.Show(0.1, Open, $"click {View}_settingsButton", $"click {View}_logsButton", $"click {View}_templatesButton", $"click {View}_windowSizeButton2", $"toggle {View}_piiToggle");
        Assert.Contains($"OpenURL: file:///{app.SettingsPath}", output);
        // The newline right after each URL shows that the folder URL ends there, with no file name
        // after it.
        Assert.Contains($"OpenURL: file:///{app.AppFolder}/Logs\n", output);
        Assert.Contains($"OpenURL: file:///{app.AppFolder}/Templates\n", output);
        Assert.True(Directory.Exists(Path.Combine(app.AppFolder, "Templates")));
        Assert.Contains("Updated preferred Window size to (1600, 900)", output);
        Assert.Contains("modalDialog/buttonsParent/1: [button \"Later\"]", output);
        var settings = app.Settings();
        Assert.Equal(2, (int)settings["windowSize"]);
        Assert.True((bool)settings["allowPii"]);
        // Later closes the dialog. The footer button then opens a .txt file inside the Logs
        // folder.
        output = app.Show(0.1, "click modalDialog/buttonsParent/1", "click footerView/overallButton");
        Assert.DoesNotContain("modalDialog/", output);
        Assert.Contains("settingsView/", output);
        Assert.Matches($"OpenURL: file:///{app.AppFolder}/Logs/[^/]+\\.txt", output);
        // The footer readout shows the latest log line in the white colour of the information
        // level.
        Assert.Contains("footerView/readout/_field: \"<color=\"#FFFFFF\">[INF] Updated preferred Window size", output);
    }

    [Fact]
    public void OldLogFilesAreDeletedAtStart()
    {
        using var app = new AppSession();
        var old = app.Write("data/CreatorCompanion/Logs/old.txt", "");
        var recent = app.Write("data/CreatorCompanion/Logs/recent.txt", "");
        // A log last written 8 days ago is deleted at start, and one written 6 days ago is kept.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
        File.SetLastWriteTime(recent, DateTime.Now.AddDays(-6));
        app.Do("show");
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
    }

    [Fact]
    public void AnEditorIndexPastTheListIsRefused()
    {
        var output = new StringWriter();
        using var app = new AppSession();
        // Settings.Load(null) and the scene use this data folder. The variable is cleared and the
        // Player reset at the end, so later tests in the same process don't inherit them.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(app.Home, "data"));
        var view = Program.BuildScene(output).settingsView;
        view.Refresh(VRC.PackageManagement.Settings.Load(null));
        typeof(SettingsView).GetMethod("OnUnityEditorSelected", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { 3 });
        Assert.Contains("The Unity Editor with the index 3 was selected, but the dropdown doesn't have that one.", output.ToString());
        // The refused index saves nothing, so the key stays absent instead of holding "".
        Assert.Null(app.Settings()["pathToUnityExe"]);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Player.Reset(new StringWriter());
    }
}
