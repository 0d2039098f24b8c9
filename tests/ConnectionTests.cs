/*
 * Tests how the app and a window server follow Unity editors that connect over local TCP.
 * EditorClient plays an editor: it connects, reads one JSON request line and answers with a
 * response that carries the same id and a project name. OnProjectScreen makes a session with one
 * listed project, "Proj", and opens its package screen. The first two tests watch that screen
 * switch between the open and bring-to-front buttons as an editor connects or leaves. The third
 * drives a UnityWindowServer directly on its own port and checks the connect events and which
 * client gets a broadcast.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using VRC.PackageManagement;
using Xunit;

public class ConnectionTests
{
    /// <summary>
    /// Prefix of the package screen's element paths, as they appear in the screen text the tests
    /// search.
    /// </summary>
    const string View = "manageProjectPackagesView/";

    /// <summary>
    /// An editor in the window server's wire format that answers the name request after a delay.
    /// </summary>
    sealed class EditorClient : IDisposable
    {
        readonly TcpClient _client;
        public readonly StreamReader Reader;

        /// <summary>
        /// The constructor blocks until the whole exchange is done, so the client is connected and
        /// named when it returns. The ReceiveTimeout of 10000 ms limits how long ReadLine waits for
        /// the server's request.
        /// </summary>
        public EditorClient(string name, int port = UnityWindowServer.DEFAULT_PORT, int delayMs = 0)
        {
            _client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
            Reader = new StreamReader(_client.GetStream());
            var request = JObject.Parse(Reader.ReadLine());
            // A nonzero delay holds back the answer, and the caller with it, because the sleep
            // runs inside the constructor.
            Thread.Sleep(delayMs);
            var writer = new StreamWriter(_client.GetStream()) { AutoFlush = true };
            // The reply echoes the request's id so the server can match it. Formatting.None keeps
            // the whole JSON object on the single line that WriteLine ends.
            writer.WriteLine(new JObject { ["type"] = "response", ["id"] = request["id"], ["data"] = name, ["metadata"] = new JObject() }.ToString(Newtonsoft.Json.Formatting.None));
        }

        public void Dispose() => _client.Dispose();
    }

    /// <summary>
    /// The list is replaced with a single entry, so row 0 of the projects list is always this
    /// project when it is selected.
    /// </summary>
    static AppSession OnProjectScreen(out string project)
    {
        var app = new AppSession();
        app.MeetRequirements();
        project = app.Project("Proj");
        app.EditSettings(s => s["userProjects"] = new JArray(Path.Combine(app.Home, "Proj")));
        app.Do("click headerView/NavContainer/ProjectsButton", "click newOrExistingView/projectListContainer/0/selectProjectButton");
        return app;
    }

    [Fact]
    public void OpenProjectStartsTheChosenEditorWhichConnects()
    {
        using var app = OnProjectScreen(out var project);
        var exe = (string)app.Settings()["pathToUnityExe"];
        // With the chosen editor's file moved away, opening is refused, and the short Show
        // confirms the screen never reaches the connected state.
        File.Move(exe, exe + ".away");
        Assert.Contains("Choose a Unity editor in the settings before opening a project", app.Do($"click {View}openProjectButton"));
        Assert.DoesNotContain(View + "bringToFrontButton", app.Show(0.5));
        // The file must be restored before the second click, or that click would be refused the
        // same way.
        File.Move(exe + ".away", exe);
        app.Do($"click {View}openProjectButton");
        var screen = app.ShowUntil(View + "bringToFrontButton");
        Assert.Contains(View + "bringToFrontButton", screen);
        Assert.DoesNotContain(View + "openProjectButton", screen);
        // The screen switched because of the connection alone; clicking bring-to-front reports
        // that no Unity window was found for Proj.
        Assert.Contains("Unity window not found for Proj", app.Do($"click {View}bringToFrontButton"));
    }

    [Fact]
    public void TheProjectScreenFollowsTheEditorsConnection()
    {
        using var app = OnProjectScreen(out _);
        // The fake editor stays connected only inside this block; leaving the block disposes its
        // socket.
        using (new EditorClient("Proj"))
        {
            Assert.Contains(View + "bringToFrontButton", app.ShowUntil(View + "bringToFrontButton"));
            // Going back to the list and selecting the project again rebuilds the screen, and it
            // must still show the connected state.
            var screen = app.Show(0.2, "click headerView/NavContainer/ProjectsButton", "click newOrExistingView/projectListContainer/0/selectProjectButton");
            Assert.Contains(View + "bringToFrontButton", screen);
            Assert.DoesNotContain(View + "openProjectButton", screen);
        }
        // Once the client is disposed, the screen falls back to the open button.
        Assert.Contains(View + "openProjectButton", app.ShowUntil(View + "openProjectButton"));
    }

    [Fact]
    public void MessagesReachNamedProjectsOnlyAndADuplicateNameTakesTheProjectOver()
    {
        // Port 10121 is given to this server and to every EditorClient below.
        var server = new UnityWindowServer(10121);
        var connected = new System.Collections.Concurrent.ConcurrentQueue<string>();
        server.OnProjectConnected += result => connected.Enqueue(result.projectName + ":" + result.isConnected);
        try
        {
            // Late's answer comes only after 5500 ms, and the connect events asserted below never
            // include Late, so a reply this slow produces no connect event.
            using var late = new EditorClient("Late", 10121, 5500);
            using var first = new EditorClient("Proj", 10121);
            Thread.Sleep(500);
            // A second client with the same name is reported as a second Proj connection rather
            // than refused.
            using var twin = new EditorClient("Proj", 10121);
            Thread.Sleep(500);
            // The broadcast is read from twin, the newer holder of the name, as a line whose data
            // field is "hello".
            server.SendMessage("hello");
            Assert.Contains("\"data\":\"hello\"", twin.Reader.ReadLine());
            Assert.Equal(new[] { "Proj:True", "Proj:True" }, connected.ToArray());
            // A new name after the takeover adds its own event after the two for Proj.
            using var after = new EditorClient("Other", 10121);
            Thread.Sleep(500);
            Assert.Equal(new[] { "Proj:True", "Proj:True", "Other:True" }, connected.ToArray());
        }
        finally
        {
            // The server is disposed even when an assertion fails, which frees the port for other
            // runs.
            server.Dispose();
        }
    }
}
