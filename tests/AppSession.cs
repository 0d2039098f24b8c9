/*
 * Test helpers run the app as a child dotnet process inside a fresh temporary home, with HOME and
 * XDG_DATA_HOME pointed there and settings.json prepared before start. Commands go to its standard
 * input, while standard output and error collect into one shared buffer. Do ends each batch with a
 * marker line and waits for the app's "Unknown command" reply to it, so a call returns only once
 * the batch has run. A read index moves past each match, so every call returns only output not yet
 * returned. VendorServer runs a Python script and takes its URL from the script's first output
 * line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A temporary home for the app, and the app started in it as the start program, driven through
/// the player's commands.
/// </summary>
public sealed class AppSession : IDisposable
{
    public const string Editor = "2019.4.31f1";
    public static readonly string RepoRoot = FindRepoRoot();
    /// <summary>
    /// Created when the session is constructed, so every session gets its own folder; Dispose
    /// deletes it.
    /// </summary>
    public readonly string Home = Directory.CreateTempSubdirectory("vcc-test-").FullName;
    /// <summary>
    /// Copied into the child's environment at Start after HOME and XDG_DATA_HOME, so entries here
    /// override those; changes made after Start have no effect.
    /// </summary>
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
    public string AppFolder => Path.Combine(Home, "data", "CreatorCompanion");
    public string SettingsPath => Path.Combine(AppFolder, "settings.json");
    Process _app;
    readonly StringBuilder _output = new StringBuilder();
    /// <summary>
    /// _read is the buffer index just past the last matched text; _marks counts Do calls so each
    /// marker is unique.
    /// </summary>
    int _read, _marks;

    public AppSession(bool hub = true)
    {
        Directory.CreateDirectory(AppFolder);
        Env["UNITYHUB_EDITORS_PATH"] = Path.Combine(Home, "Editors");
        Env["VCC_VENDOR_URL"] = "http://127.0.0.1:9";
        // Written before the app starts; with hub false the path points under Home at something
        // never created.
        EditSettings(s => s["pathToUnityHub"] = hub ? Stub("unityhub") : Path.Combine(Home, "no-hub"));
    }

    static string FindRepoRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "CreatorCompanion.slnx"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public static string Stub(string name) => Path.Combine(RepoRoot, "stubs", name);

    public string Dir(params string[] parts)
    {
        var path = Path.Combine(Home, Path.Combine(parts));
        Directory.CreateDirectory(path);
        return path;
    }

    public string Write(string path, string text)
    {
        path = Path.Combine(Home, path);
        // Paths are relative to Home; missing parent folders are created and an existing file is
        // overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Installs an editor stand-in as the Hub lays editors out, and gives its Unity.exe.
    /// </summary>
    public string InstallEditor(string version = Editor)
    {
        // Matches the Editors folder that UNITYHUB_EDITORS_PATH names; File.Copy throws if the
        // same version is installed twice.
        var exe = Path.Combine(Dir("Editors", version, "Editor"), "Unity.exe");
        File.Copy(Stub("Unity.exe"), exe);
        return exe;
    }

    /// <summary>
    /// An editor chosen and Git present: the app goes on to the Welcome screen.
    /// </summary>
    public string MeetRequirements()
    {
        var exe = InstallEditor();
        EditSettings(s => s["pathToUnityExe"] = exe);
        return exe;
    }

    public string Project(string name, string sdkPackage = null)
    {
        Write(Path.Combine(name, "ProjectSettings", "ProjectVersion.txt"), "m_EditorVersion: " + Editor);
        Write(Path.Combine(name, "Packages", "manifest.json"), "{\"dependencies\": {}}");
        // For example, Project("P", "com.x") writes Home/P/Packages/com.x/package.json naming
        // com.x at version 1.0.0.
        if (sdkPackage != null) Write(Path.Combine(name, "Packages", sdkPackage, "package.json"), $"{{\"name\": \"{sdkPackage}\", \"version\": \"1.0.0\"}}");
        return Path.Combine(Home, name);
    }

    public JObject Settings() => File.Exists(SettingsPath) ? JObject.Parse(File.ReadAllText(SettingsPath)) : new JObject();

    public void EditSettings(Action<JObject> edit)
    {
        // Read-modify-write of the whole file; a missing file starts from an empty object.
        var settings = Settings();
        edit(settings);
        File.WriteAllText(SettingsPath, settings.ToString());
    }

    public void Start()
    {
        // Redirection needs UseShellExecute false.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(typeof(Program).Assembly.Location);
        info.Environment["HOME"] = Home;
        info.Environment["XDG_DATA_HOME"] = Path.Combine(Home, "data");
        foreach (var pair in Env) info.Environment[pair.Key] = pair.Value;
        _app = new Process { StartInfo = info };
        // Both streams append under one lock, so lines land in arrival order; a null Data only
        // signals end of stream.
        _app.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _app.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _app.Start();
        _app.BeginOutputReadLine();
        _app.BeginErrorReadLine();
    }

    /// <summary>
    /// Sends the commands, then gives what the app printed since the last call, once it has run
    /// them all.
    /// </summary>
    public string Do(params string[] commands)
    {
        if (_app == null) Start();
        // On the third call the marker is "mark3", and the app's rejection of it marks the end of
        // this batch's output.
        var mark = "mark" + ++_marks;
        foreach (var command in commands) _app.StandardInput.WriteLine(command);
        _app.StandardInput.WriteLine(mark);
        return WaitFor("Unknown command: " + mark, 60);
    }

    public string WaitFor(string text, double seconds = 20)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            lock (_output)
            {
                var all = _output.ToString();
                // Searching from _read keeps text matched earlier from matching again.
                var at = all.IndexOf(text, _read, StringComparison.Ordinal);
                if (at >= 0)
                {
                    // Example: _read 10 and a two-character text found at 15 give characters 10
                    // through 16, and _read becomes 17.
                    var result = all.Substring(_read, at + text.Length - _read);
                    _read = at + text.Length;
                    return result;
                }
                // Fails at the deadline, or as soon as the app has exited without ever printing
                // the text; the message shows the unread output.
                if (DateTime.Now > deadline || _app.HasExited && !all.Contains(text))
                {
                    throw new Xunit.Sdk.XunitException($"No \"{text}\" in the app's output:\n{all.Substring(_read)}");
                }
            }
            // Polls outside the lock so the output handlers can keep appending.
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// What `show` prints once the commands have run and the app has waited the seconds given.
    /// </summary>
    public string Show(double wait, params string[] commands)
    {
        // Holds the output of both calls, so whatever the commands printed comes before the
        // screen.
        return Do(commands) + Do($"wait {wait}", "show");
    }

    /// <summary>
    /// What `show` prints once it holds text, within the seconds given.
    /// </summary>
    public string ShowUntil(string text, double seconds = 15)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            var screen = Do("wait 0.1", "show");
            // Past the deadline it returns the last screen without throwing, so callers must check
            // it themselves.
            if (screen.Contains(text, StringComparison.Ordinal) || DateTime.Now > deadline) return screen;
        }
    }

    public void Dispose()
    {
        if (_app != null)
        {
            try
            {
                _app.StandardInput.WriteLine("quit");
                // Kill(true) also ends child processes; failures here, such as an app that already
                // exited, are ignored.
                if (!_app.WaitForExit(20000)) _app.Kill(true);
            }
            catch (Exception)
            {
            }
        }
        try
        {
            // An IOException leaves the folder behind; other exceptions propagate.
            Directory.Delete(Home, true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>
/// The vendor's server stand-in on a free port of this machine.
/// </summary>
public sealed class VendorServer : IDisposable
{
    readonly Process _server;
    public readonly string Url;

    public VendorServer(params string[] args)
    {
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(AppSession.Stub(Path.Combine("vendor", "server.py")));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        _server = Process.Start(info);
        // Blocks until the script prints its first line, expected as "Serving on <url>"; if the
        // script ends first, ReadLine gives null and Replace throws.
        Url = _server.StandardOutput.ReadLine().Replace("Serving on ", "").Trim();
    }

    public void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
    }
}
