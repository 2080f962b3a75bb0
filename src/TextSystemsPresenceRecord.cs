/*
 * Declares the native accessors PresenceRecord relies on: a title-record list pointer with its own
 * length, indexed get and dispose entries, the user state as a raw UInt32, the user ID as a string
 * pointer, and disposal of the record itself.
 */
using System;
using System.Runtime.InteropServices;

namespace TextSystems
{
    public class PresenceRecordPlugin
    {
        [DllImport("TextSystems", EntryPoint = "PresenceRecord_PresenceTitleRecords")]
        public static extern IntPtr PresenceRecord_PresenceTitleRecords(IntPtr self);
        [DllImport("TextSystems", EntryPoint = "PresenceRecord_PresenceTitleRecords_Length")]
        public static extern UInt32 PresenceRecord_PresenceTitleRecords_Length(IntPtr self);
        [DllImport("TextSystems", EntryPoint = "PresenceRecord_PresenceTitleRecords_GetAt")]
        public static extern IntPtr PresenceRecord_PresenceTitleRecords_GetAt(IntPtr self, UInt32 idx);
        [DllImport("TextSystems", EntryPoint = "PresenceRecord_PresenceTitleRecords_Dispose")]
        public static extern void PresenceRecord_PresenceTitleRecords_Dispose(IntPtr self);

        /// <summary>
        /// Raw value that PresenceRecord.UserState casts to UserPresenceState without a range
        /// check.
        /// </summary>
        [DllImport("TextSystems", EntryPoint = "PresenceRecord_UserState")]
        public static extern UInt32 PresenceRecord_UserState(IntPtr self);

        [DllImport("TextSystems", EntryPoint = "PresenceRecord_XboxUserId")]
        public static extern IntPtr PresenceRecord_XboxUserId(IntPtr self);

        [DllImport("TextSystems", EntryPoint = "PresenceRecord_Dispose")]
        public static extern void PresenceRecord_Dispose(IntPtr self);

    }
}
