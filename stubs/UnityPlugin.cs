// Stand-in for the members of Unity's plug-in runtime (namespace UnityPlugin) that the TextSystems
// bindings call: cached string and date marshalling, exception text, and the Xbox Live enums,
// numbered as the Xbox Live SDK numbers them. Unity is not here; this lets the bindings run.
using System;
using System.Runtime.InteropServices;

namespace UnityPlugin
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3
    }

    public enum UserPresenceState
    {
        Unknown = 0,
        Online = 1,
        Away = 2,
        Offline = 3
    }

    public enum PresenceDetailLevel
    {
        Default = 0,
        User = 1,
        Device = 2,
        Title = 3,
        All = 4
    }

    public enum SocialGroupType
    {
        People = 0,
        Favorites = 1
    }

    public enum PresenceDeviceType
    {
        Unknown = 0,
        WindowsPhone = 1,
        WindowsPhone7 = 2,
        Web = 3,
        Xbox360 = 4,
        PC = 5,
        Windows8 = 6,
        XboxOne = 7,
        WindowsOneCore = 8,
        WindowsOneCoreMobile = 9
    }

    public enum PresenceTitleViewState
    {
        Unknown = 0,
        FullScreen = 1,
        Filled = 2,
        Snapped = 3,
        Background = 4
    }

    public static class Utils
    {
        // Reads the native UTF-16 string once and keeps it.
        public static string MarshalCachedString(ref string cache, Func<IntPtr> read)
        {
            if (cache == null)
            {
                cache = Marshal.PtrToStringUni(read());
            }
            return cache;
        }

        // Reads a Windows file time (100 ns ticks since 1601, UTC) once and keeps it.
        public static DateTime MarshalCachedDateTime(ref DateTime cache, Func<ulong> read)
        {
            if (cache == default(DateTime))
            {
                cache = DateTime.FromFileTimeUtc((long)read());
            }
            return cache;
        }

        public static string FormatException(Exception e)
        {
            return e.ToString();
        }
    }
}
