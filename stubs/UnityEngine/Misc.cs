// Stand-in for the Unity engine (host program): Application, Screen, Time, Debug, Color and the
// attributes the project's scripts carry. Only the members the project calls.
using System;
using System.Reflection;

namespace UnityEngine
{
    public static class Application
    {
        private static Assembly App => Assembly.GetEntryAssembly() ?? typeof(Application).Assembly;

        /// <summary>The entry assembly's version, without any "+commit" suffix.</summary>
        public static string version =>
            App.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion.Split('+')[0];

        /// <summary>"&lt;app folder&gt;/&lt;name&gt;_Data", as a player has.</summary>
        public static string dataPath =>
            AppContext.BaseDirectory.TrimEnd('/', '\\') + "/" + App.GetName().Name + "_Data";

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>No browser here: the player prints the URL.</summary>
        public static void OpenURL(string url) => Player.Print("OpenURL: " + url);

        /// <summary>The player ends after the current frame.</summary>
        public static void Quit() => Player.quitRequested = true;
    }

    public static class Screen
    {
        public static void SetResolution(int width, int height, bool fullscreen) { }
    }

    public static class Time
    {
        /// <summary>Seconds the current frame covers.</summary>
        public static float deltaTime { get; internal set; }
    }

    /// <summary>Each call prints one line with its level to the player's output.</summary>
    public static class Debug
    {
        public static void Log(object message) => Player.Print("[Log] " + message);
        public static void LogWarning(object message) => Player.Print("[Warning] " + message);
        public static void LogError(object message) => Player.Print("[Error] " + message);

        public static void LogException(Exception exception)
        {
            while (exception is TargetInvocationException { InnerException: not null } tie) exception = tie.InnerException;
            var site = exception.TargetSite;
            var where = site == null ? "" : $" (in {site.DeclaringType?.Name}.{site.Name})";
            Player.Print($"[Exception] {exception.GetType().FullName}: {exception.Message}{where}");
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color white => new Color(1, 1, 1);
        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    /// <summary>The player calls each static method marked with this when it starts (Player.Reset).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}
