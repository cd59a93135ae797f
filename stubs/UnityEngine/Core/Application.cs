// Stand-in for the Unity engine (not the engine): Application, Screen, Display and SystemInfo with plain values of this machine.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static partial class Application
    {
        /// <summary>
        /// Fixed at LinuxPlayer and never mobile, whatever machine runs it, whereas Unity reports
        /// the platform it is actually running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => false;
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "1.0";
        public static string identifier => "com.standin.client";

        /// <summary>A folder under the current folder (prefs/data), created on first use.</summary>
        public static string persistentDataPath
        {
            get
            {
                string p = Path.Combine(Directory.GetCurrentDirectory(), "prefs", "data");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static event Action lowMemory;
        public static event Action quitting;

        /// <summary>
        /// This only flags the host to stop running frames: unlike Unity's Quit, it sends no
        /// OnApplicationQuit and raises no quitting event, and Engine.Quit is what does both.
        /// </summary>
        public static void Quit() => StandIn.Engine.QuitRequested = true;
        /// <summary>
        /// This only logs the address, where Unity opens it.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void ResetState()
        {
            lowMemory = null;
            quitting = null;
            targetFrameRate = -1;
        }
    }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public override string ToString() => width + " x " + height;
    }

    public static partial class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        public static Resolution[] resolutions => new[] { new Resolution { width = 1280, height = 720 }, new Resolution { width = 1920, height = 1080 } };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public partial class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public static partial class SystemInfo
    {
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string deviceModel => Environment.MachineName;
    }
}
