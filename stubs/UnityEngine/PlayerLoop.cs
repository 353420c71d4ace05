// Stand-in for Unity's frame loop, Time, Screen, Application and Debug (Unity is not available here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        // One frame: time advances, then Start (once), Update and LateUpdate of every enabled
        // MonoBehaviour in the active hierarchy, then the OnGUI passes, then the input flags end.
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            List<MonoBehaviour> list = Object.live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();
            foreach (MonoBehaviour b in list)
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Messages.Send(b, "Start");
                }
            foreach (MonoBehaviour b in list)
                if (b.isActiveAndEnabled) Messages.Send(b, "Update");
            foreach (MonoBehaviour b in list)
                if (b.isActiveAndEnabled) Messages.Send(b, "LateUpdate");
            GUIStandIn.RunPasses(list.Where(b => b.isActiveAndEnabled).ToList());
            Input.EndFrame();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }
    }

    // Set by the host.
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum SystemLanguage
    {
        Unknown, Chinese, ChineseSimplified, ChineseTraditional, Czech, Danish, Dutch, English, Finnish, French, German,
        Hungarian, Italian, Japanese, Korean, Norwegian, Polish, Portuguese, Russian, Spanish, Swedish, Turkish, Ukrainian
    }

    public static class Application
    {
        // The language of the machine's culture by default; the host may set it.
        public static SystemLanguage systemLanguage { get; set; } = LanguageOf(CultureInfo.CurrentUICulture);

        private static SystemLanguage LanguageOf(CultureInfo culture)
        {
            while (!culture.Equals(CultureInfo.InvariantCulture) && !culture.Parent.Equals(CultureInfo.InvariantCulture))
                culture = culture.Parent;
            return Enum.TryParse(culture.EnglishName.Split(' ')[0], out SystemLanguage lang) ? lang : SystemLanguage.Unknown;
        }
    }

    // Unity log lines, written to standard output.
    public static class Debug
    {
        public static void Log(object message) { System.Console.WriteLine("[Info   : Unity Log] " + message); }
        public static void LogWarning(object message) { System.Console.WriteLine("[Warning: Unity Log] " + message); }
        public static void LogError(object message) { System.Console.WriteLine("[Error  : Unity Log] " + message); }
        public static void LogException(Exception exception) { LogError(exception); }
    }
}
