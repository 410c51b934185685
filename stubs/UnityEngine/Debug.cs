// Stand-in for UnityEngine's Debug, Application and LogType (engine stand-in): log lines go to the console
// and raise Application.logMessageReceived; Application reports a playing standalone player.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static partial class Debug
    {
        /// <summary>
        /// Always false in this stub; in Unity it is true in the Editor and in development builds.
        /// </summary>
        public static bool isDebugBuild
        {
            get { return false; }
        }

        public static void Log(object message) { Application.StandInLog(LogType.Log, message, null); }
        /// <summary>
        /// The context object is ignored in every overload that takes one, and the text only goes
        /// to the console; in Unity it links the message to that object in the Editor's Console
        /// window.
        /// </summary>
        public static void Log(object message, Object context) { Application.StandInLog(LogType.Log, message, null); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarning(object message) { Application.StandInLog(LogType.Warning, message, null); }
        public static void LogWarning(object message, Object context) { Application.StandInLog(LogType.Warning, message, null); }
        public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
        public static void LogError(object message) { Application.StandInLog(LogType.Error, message, null); }
        public static void LogError(object message, Object context) { Application.StandInLog(LogType.Error, message, null); }
        public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }
        public static void LogException(Exception exception) { Application.StandInLog(LogType.Exception, exception, null); }
        public static void LogException(Exception exception, Object context) { Application.StandInLog(LogType.Exception, exception, null); }

        public static void LogAssertion(object message)
        {
            Application.StandInLog(LogType.Assert, message, null);
        }

        public static void Assert(bool condition)
        {
            if (!condition)
            {
                Application.StandInLog(LogType.Assert, "Assertion failed", null);
            }
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition)
            {
                Application.StandInLog(LogType.Assert, message, null);
            }
        }

        // Nothing is drawn in the stand-in.
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static readonly object s_LogLock = new object();

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        public static bool isPlaying
        {
            get { return true; }
        }

        public static bool isEditor
        {
            get { return false; }
        }

        /// <summary>
        /// Always true in this stub, while Unity reports true only when the player was started in
        /// batch mode; isFocused below is likewise fixed at true, where Unity tracks whether the
        /// application has focus.
        /// </summary>
        public static bool isBatchMode
        {
            get { return true; }
        }

        public static bool isFocused
        {
            get { return true; }
        }

        /// <summary>
        /// Always WindowsPlayer in this stub, whatever system the process runs on; Unity reports
        /// the platform that is actually running.
        /// </summary>
        public static RuntimePlatform platform
        {
            get { return RuntimePlatform.WindowsPlayer; }
        }

        /// <summary>
        /// These settable defaults stand in for values that Unity takes from the project's player
        /// settings.
        /// </summary>
        public static string version { get; set; } = "1.0";
        public static string unityVersion { get; set; } = "2022.3.62f1";
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "Company";
        public static string identifier { get; set; } = "com.company.game";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        /// <summary>
        /// The paths are built under the program's base directory, and temporaryCachePath is the
        /// system temp folder; Unity picks its own per-platform location for each.
        /// </summary>
        public static string dataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Game_Data");
        public static string persistentDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "persistent");
        public static string streamingAssetsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Game_Data", "StreamingAssets");
        public static string temporaryCachePath { get; set; } = Path.GetTempPath();

        public static void Quit()
        {
            Quit(0);
        }

        /// <summary>
        /// This stub only raises the quitting event and ignores exitCode, so the process keeps
        /// running; in a Unity player, Quit also ends the application with that exit code.
        /// </summary>
        public static void Quit(int exitCode)
        {
            quitting?.Invoke();
        }

        internal static void StandInLog(LogType type, object message, string stackTrace)
        {
            string text;
            if (message is Exception e)
            {
                text = e.GetType().FullName + ": " + e.Message;
                stackTrace = e.StackTrace ?? string.Empty;
            }
            else
            {
                text = message == null ? "Null" : message.ToString();
            }
            stackTrace = stackTrace ?? string.Empty;
            lock (s_LogLock)
            {
                TextWriter w = type == LogType.Log ? Console.Out : Console.Error;
                string prefix = type == LogType.Log ? "" : "[" + type + "] ";
                w.WriteLine(prefix + text);
                if (type == LogType.Exception && stackTrace.Length > 0)
                {
                    w.WriteLine(stackTrace);
                }
            }
            logMessageReceivedThreaded?.Invoke(text, stackTrace, type);
            LogCallback handlers = logMessageReceived;
            if (handlers != null)
            {
                try
                {
                    handlers(text, stackTrace, type);
                }
                catch (Exception handlerError)
                {
                    Console.Error.WriteLine("[Exception in logMessageReceived] " + handlerError);
                }
            }
        }
    }

    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13
    }

    public partial class UnityException : Exception
    {
        public UnityException()
        {
        }

        public UnityException(string message) : base(message)
        {
        }

        public UnityException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public partial class MissingReferenceException : Exception
    {
        public MissingReferenceException()
        {
        }

        public MissingReferenceException(string message) : base(message)
        {
        }
    }

    public partial class MissingComponentException : Exception
    {
        public MissingComponentException()
        {
        }

        public MissingComponentException(string message) : base(message)
        {
        }
    }
}
