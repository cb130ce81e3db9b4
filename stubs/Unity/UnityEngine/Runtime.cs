// Stand-in for UnityEngine's runtime services: Time, Debug, Application, the coroutine yield instructions,
// AsyncOperation (awaitable, as in Unity 2023.1+), Random, the inspector attributes.
using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => Engine.RealTime;
        public static double timeAsDouble => time;

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            time += dt;
            // There is no Time.timeScale, so time and unscaledTime always advance together; in
            // Unity scaled time drifts from unscaled time once timeScale is not 1.
            unscaledTime += dt;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        // Every log line also goes to this event (the player's console, the tests).
        public static event Action<LogType, string> LogWritten;

        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            string prefix = type switch { LogType.Log => "[Log]", LogType.Warning => "[Warning]", LogType.Exception => "[Exception]", _ => "[Error]" };
            lock (typeof(Debug)) Console.Out.WriteLine(prefix + " " + text);
            LogWritten?.Invoke(type, text);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }

    public static class Application
    {
        // the player sets it from the game's version (Unity's Player Settings)
        public static string version { get; set; } = "";
        /// <summary>
        /// Always true here; Unity reports whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;

        // Ends the player at the end of the current frame.
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            Engine.ExitCode = exitCode;
            Engine.QuitRequested = true;
        }

        // There is no browser: the address is printed for the user (or a test) to follow.
        public static event Action<string> UrlOpened;
        public static void OpenURL(string url)
        {
            Console.Out.WriteLine("[OpenURL] " + url);
            UrlOpened?.Invoke(url);
        }
    }

    public class YieldInstruction { }

    public enum CursorLockMode { None, Locked, Confined }

    // Immediate-mode GUI: there is no screen to draw on, so a label is not shown.
    public static class GUI
    {
        public static void Label(Rect position, string text) { }
    }

    // Global illumination: nothing is lit without a renderer.
    public static class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal readonly System.Collections.Generic.Stack<IEnumerator> m_Stack = new System.Collections.Generic.Stack<IEnumerator>();
        internal bool m_Done;
        internal int m_LastFrame = -1;
        internal bool m_EndOfFrame;
        internal object m_Wait;
        internal float m_ResumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Root = routine;
            m_Stack.Push(routine);
        }

        internal bool IsWaiting() => m_Wait switch
        {
            Coroutine inner => !inner.m_Done,
            WaitForSeconds _ => Time.time < m_ResumeAt,
            AsyncOperation op => !op.isDone,
            _ => false,
        };
    }

    public class AsyncOperation : YieldInstruction
    {
        private bool m_Done;
        private Action<AsyncOperation> m_Completed;
        public bool isDone => m_Done;

        public event Action<AsyncOperation> completed
        {
            add { if (m_Done) value(this); else m_Completed += value; }
            remove => m_Completed -= value;
        }

        // Called by the stand-in when the work is done.
        internal void Complete()
        {
            if (m_Done) return;
            m_Done = true;
            m_Completed?.Invoke(this);
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            private readonly AsyncOperation m_Op;
            public Awaiter(AsyncOperation op) { m_Op = op; }
            public bool IsCompleted => m_Op.isDone;
            public void OnCompleted(Action continuation) => m_Op.completed += _ => continuation();
            public void GetResult() { }
        }
    }

    public static class Random
    {
        private static System.Random s_Random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : s_Random.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)s_Random.NextDouble() * (maxInclusive - minInclusive);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class PropertyAttribute : Attribute { }

    public sealed class TooltipAttribute : PropertyAttribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    public class HeaderAttribute : PropertyAttribute
    {
        public HeaderAttribute(string header) { }
    }

    public class SpaceAttribute : PropertyAttribute { }

    public class TextAreaAttribute : PropertyAttribute
    {
        public TextAreaAttribute(int minLines, int maxLines) { }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
    }
}
