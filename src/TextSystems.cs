/*
 * Wraps a native TextSystems library for filtering comment text, setting presence text and showing
 * a virtual keyboard. Each public request method passes its arguments and a static thunk to the
 * matching extern in TextSystemsPlugin and returns the native bool straight away. The actual
 * result arrives later, when native code calls the thunk; the thunk turns raw pointers into
 * managed strings and raises a static event. Exceptions thrown by event handlers are caught inside
 * the thunk and sent to the native LogCallbackException, so they never unwind back into the native
 * caller.
 */
using System;
using System.Runtime.InteropServices;

namespace TextSystems
{
    public class TextSystemsManager
    {
        /// <summary>
        /// Handler shape for OnWordFilterComplete; the flag comes straight from the native
        /// callback, and the text has already been converted from a UTF-16 pointer to a managed
        /// string.
        /// </summary>
        public delegate void OnWordFilterCompleteDelegate(bool wasChanged, string result);

        /// <summary>
        /// CensorComment and SanitizeComment both route through this one event via the same thunk,
        /// so the event alone does not show which of the two requests produced a result.
        /// </summary>
        public static event OnWordFilterCompleteDelegate OnWordFilterComplete;

        /// <summary>
        /// Set to true before each SetPresence request and set back to false in OnPresenceSetThunk
        /// before subscribers are notified.
        /// </summary>
        public static bool IsSettingPresence = false;

        public static event OnPresenceSetCallback OnPresenceSet;

        /// <summary>
        /// Passes creationFlags, default 0, unchanged to the native InitializePlugin and discards
        /// the int it returns.
        /// </summary>
        public static void Create(int creationFlags = 0)
        {
            TextSystemsPlugin.InitializePlugin(creationFlags);
        }

        public static void Destroy()
        {
        }

        /// <summary>
        /// The returned bool is the native call's immediate answer at submission; the filtered text
        /// itself comes later through OnWordFilterComplete.
        /// </summary>
        public static bool CensorComment(string comment)
        {
            return TextSystemsPlugin.CensorComment(comment,
                                                   new OnWordFilterComplete(OnWordFilterCompleteThunk));
        }

        public static bool SanitizeComment(string comment)
        {
            return TextSystemsPlugin.SanitizeComment(comment,
                                                     new OnWordFilterComplete(OnWordFilterCompleteThunk));
        }

        /// <summary>
        /// The flag is raised before the native call, so it already reads true if native code fires
        /// the callback during that same call.
        /// </summary>
        public static bool SetPresence(int userId, string text)
        {
            IsSettingPresence = true;
            return TextSystemsPlugin.SetPresence(userId, text, new OnPresenceSetCallback(OnPresenceSetThunk));
        }

        /// <summary>
        /// Called from native code with a UTF-16 pointer, which is converted only when someone is
        /// subscribed; Marshal.PtrToStringUni gives null for a zero pointer, so handlers can
        /// receive null text here.
        /// </summary>
        [UnityAOT.MonoPInvokeCallback(typeof(OnWordFilterComplete))]
        public static void OnWordFilterCompleteThunk(bool wasChanged, IntPtr result)
        {
            try
            {
                if (OnWordFilterComplete != null)
                {
                    OnWordFilterComplete(wasChanged, Marshal.PtrToStringUni(result));
                }
            }
            catch (Exception e)
            {
                UnityPlugin.TextSystemsLog.LogCallbackException(UnityPlugin.Utils.FormatException(e));
            }
        }

        [UnityAOT.MonoPInvokeCallback(typeof(OnPresenceSetCallback))]
        public static void OnPresenceSetThunk(bool setOk, int resultCode)
        {
            try
            {
                // Cleared before OnPresenceSet runs, so handlers see false and can start another
                // SetPresence from inside the callback, which sets the flag again.
                IsSettingPresence = false;
                if(OnPresenceSet != null)
                {
                    OnPresenceSet(setOk, resultCode);
                }
            }
            catch (Exception e)
            {
                UnityPlugin.TextSystemsLog.LogCallbackException(UnityPlugin.Utils.FormatException(e));
            }
        }

        /// <summary>
        /// The thunk casts the native int resultType directly to AsyncStatus, so the enum values
        /// must match the native codes.
        /// </summary>
        public delegate void VirtualKeyboardInputStringDelegate(UnityPlugin.AsyncStatus result,
                                                                int resultCode, 
                                                                string resultData);
        public static event VirtualKeyboardInputStringDelegate OnVirtualKeyboardInput;

        /// <summary>
        /// scope goes to native code as a plain int; the entered text comes back through
        /// OnVirtualKeyboardInput.
        /// </summary>
        public static bool VirtualKeyboardGetTextAsync(string defaultText, 
                                              string keyboardTitle, 
                                              string keyboardDescription,
                                              int scope)
        {
            return TextSystemsPlugin.VirtualKeyboardGetTextAsync(defaultText,
                        keyboardTitle,
                        keyboardDescription,
                        scope,
                        new VirtualKeyboardInputStringCallback(VirtualKeyboardInputStringCallbackThunk));
        }

        [UnityAOT.MonoPInvokeCallback(typeof(VirtualKeyboardInputStringCallback))]
        public static void VirtualKeyboardInputStringCallbackThunk(int resultType, int resultCode, IntPtr resultData)
        {
            try
            {
                if (OnVirtualKeyboardInput != null)
                {
                    // A zero resultData pointer gives handlers an empty string rather than null,
                    // which differs from the word-filter thunk.
                    string resultString = "";
                    if (resultData != IntPtr.Zero)
                    {
                        resultString = Marshal.PtrToStringUni(resultData);
                    }
                    OnVirtualKeyboardInput((UnityPlugin.AsyncStatus)resultType, resultCode, resultString);
                }
            }
            catch (Exception e)
            {
                UnityPlugin.TextSystemsLog.LogCallbackException(UnityPlugin.Utils.FormatException(e));
            }
        }

    }
    /// <summary>
    /// Raw bindings into the native TextSystems library; strings are passed as null-terminated
    /// UTF-16 (LPWStr) and callbacks as delegates.
    /// </summary>
    public class TextSystemsPlugin
    {
        [DllImport("TextSystems", EntryPoint = "InitializePlugin")]
        public static extern int InitializePlugin(int creationFlags);

        [DllImport("TextSystems", EntryPoint = "UpdatePlugin")]
        public static extern int UpdatePlugin();

        [DllImport("TextSystems", EntryPoint = "CensorComment")]
        public static extern bool CensorComment([MarshalAs(UnmanagedType.LPWStr)] string comment,
                                                OnWordFilterComplete callback);

        [DllImport("TextSystems", EntryPoint = "SanitizeComment")]
        public static extern bool SanitizeComment([MarshalAs(UnmanagedType.LPWStr)] string comment,
                                                                  OnWordFilterComplete callback);

        [DllImport("TextSystems", EntryPoint = "VirtualKeyboardGetTextAsync")]
        public static extern bool VirtualKeyboardGetTextAsync([MarshalAs(UnmanagedType.LPWStr)] string defaultText,
                                                              [MarshalAs(UnmanagedType.LPWStr)] string keyboardTitle,
                                                              [MarshalAs(UnmanagedType.LPWStr)] string keyboardDescription,
                                                              int scope,
                                                              VirtualKeyboardInputStringCallback  callback);

        [DllImport("TextSystems", EntryPoint = "SetPresence")]
        public static extern bool SetPresence(int userId, 
                                              [MarshalAs(UnmanagedType.LPWStr)] string text,
                                              OnPresenceSetCallback callback);
    }
}

namespace UnityPlugin
{
    /// <summary>
    /// Native logging entry that each callback thunk in these files uses to report exceptions
    /// thrown by managed handlers.
    /// </summary>
    internal class TextSystemsLog
    {
        [DllImport("TextSystems", EntryPoint = "LogCallbackException")]
        public static extern void LogCallbackException(
            [MarshalAs(UnmanagedType.LPWStr)] string message);
    }
}
