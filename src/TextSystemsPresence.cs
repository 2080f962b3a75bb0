/*
 * Exposes presence queries and updates from the native TextSystems library as managed wrapper
 * objects and asynchronous operations. Each PresenceService async method creates an operation
 * around the caller's callback and passes that operation's handle as userData to a
 * PresenceServicePlugin extern, along with a static thunk. It then returns whatever Validate
 * yields for the native bool. When the native work ends, the thunk receives the same userData,
 * recovers the operation, completes it with the native result pointer and frees the handle. Result
 * pointers are wrapped in PresenceRecord, PresenceRecordList, PresenceData and
 * PresenceBroadcastRecord; their getters read through native accessors, and their Dispose hands
 * the pointer back to native code.
 */
using System;
using System.Runtime.InteropServices;
using UnityAOT;

namespace TextSystems
{
    /// <summary>
    /// Wraps a native broadcast record pointer; no field is read until a property is accessed.
    /// </summary>
    public class PresenceBroadcastRecord : IWrappedObject, IDisposable
    {
        /// <summary>
        /// Native object every accessor reads from; it is zero until a constructor or SetNativePtr
        /// supplies it.
        /// </summary>
        IntPtr m_Self = IntPtr.Zero;
        string m_BroadcastId = null;
        /// <summary>
        /// The backing field is passed by ref together with a delegate that returns the native
        /// string pointer, so MarshalCachedString can store the converted value in m_BroadcastId;
        /// Provider, Session and StartTime follow the same pattern with their own fields.
        /// </summary>
        public string BroadcastId { get { return UnityPlugin.Utils.MarshalCachedString(ref m_BroadcastId, delegate { return PresenceBroadcastRecordPlugin.PresenceBroadcastRecord_BroadcastId(m_Self); }); } }
        string m_Provider = null;
        public string Provider { get { return UnityPlugin.Utils.MarshalCachedString(ref m_Provider, delegate { return PresenceBroadcastRecordPlugin.PresenceBroadcastRecord_Provider(m_Self); }); } }
        string m_Session = null;
        public string Session { get { return UnityPlugin.Utils.MarshalCachedString(ref m_Session, delegate { return PresenceBroadcastRecordPlugin.PresenceBroadcastRecord_Session(m_Self); }); } }
        DateTime m_StartTime;
        public DateTime StartTime { get { return UnityPlugin.Utils.MarshalCachedDateTime(ref m_StartTime, delegate { return PresenceBroadcastRecordPlugin.PresenceBroadcastRecord_StartTime(m_Self); }); } }
        /// <summary>
        /// Has no backing field, so every read calls into native code again.
        /// </summary>
        public UInt32 ViewerCount { get { return PresenceBroadcastRecordPlugin.PresenceBroadcastRecord_ViewerCount(m_Self); } }

        public PresenceBroadcastRecord(IntPtr self)
        {
            SetNativePtr(self);
        }

        /// <summary>
        /// Leaves m_Self zero, and properties and Dispose pass m_Self on as is, so SetNativePtr has
        /// to supply the pointer before anything else is used.
        /// </summary>
        public PresenceBroadcastRecord() { }
        public void SetNativePtr(IntPtr self)
        {
            m_Self = self;
        }
        public IntPtr GetNativePtr()
        {
            return m_Self;
        }
        /// <summary>
        /// Hands m_Self to the native PresenceBroadcastRecord_Dispose; the wrapper holds no other
        /// native resource.
        /// </summary>
        public void Dispose()
        {
            PresenceBroadcastRecordPlugin.PresenceBroadcastRecord_Dispose(m_Self);
        }
    }

    /// <summary>
    /// Wraps native presence data produced by PresenceService.CreatePresenceData, whose pointer
    /// SetPresenceAsync later passes to native code.
    /// </summary>
    public class PresenceData : IWrappedObject, IDisposable
    {
        IntPtr m_Self = IntPtr.Zero;
        string m_PresenceId = null;
        /// <summary>
        /// Each string getter goes through MarshalCachedString with its own backing field, like the
        /// other wrappers in this file.
        /// </summary>
        public string PresenceId { get { return UnityPlugin.Utils.MarshalCachedString(ref m_PresenceId, delegate { return PresenceDataPlugin.PresenceData_PresenceId(m_Self); }); } }
        string m_ServiceConfigurationId = null;
        public string ServiceConfigurationId { get { return UnityPlugin.Utils.MarshalCachedString(ref m_ServiceConfigurationId, delegate { return PresenceDataPlugin.PresenceData_ServiceConfigurationId(m_Self); }); } }

        public PresenceData(IntPtr self)
        {
            SetNativePtr(self);
        }

        public PresenceData() { }
        public void SetNativePtr(IntPtr self)
        {
            m_Self = self;
        }
        public IntPtr GetNativePtr()
        {
            return m_Self;
        }
        public void Dispose()
        {
            PresenceDataPlugin.PresenceData_Dispose(m_Self);
        }
    }

    /// <summary>
    /// Wraps one user's presence result, either from GetPresenceAsync or as an element of
    /// PresenceRecordList.
    /// </summary>
    public class PresenceRecord : IWrappedObject, IDisposable
    {
        IntPtr m_Self = IntPtr.Zero;
        PresenceTitleRecordList m_PresenceTitleRecords = null;
        /// <summary>
        /// Built once on first read from the native list pointer and then kept, so repeated reads
        /// return the same list object without asking native code again.
        /// </summary>
        public PresenceTitleRecordList PresenceTitleRecords { get { if (m_PresenceTitleRecords == null) { m_PresenceTitleRecords = new PresenceTitleRecordList(PresenceRecordPlugin.PresenceRecord_PresenceTitleRecords(m_Self)); } return m_PresenceTitleRecords; } }
        /// <summary>
        /// Read fresh on each access; the native UInt32 is cast directly, so its values must line
        /// up with UserPresenceState.
        /// </summary>
        public UnityPlugin.UserPresenceState UserState { get { return (UnityPlugin.UserPresenceState)PresenceRecordPlugin.PresenceRecord_UserState(m_Self); } }
        string m_XboxUserId = null;
        public string XboxUserId { get { return UnityPlugin.Utils.MarshalCachedString(ref m_XboxUserId, delegate { return PresenceRecordPlugin.PresenceRecord_XboxUserId(m_Self); }); } }

        public PresenceRecord(IntPtr self)
        {
            SetNativePtr(self);
        }

        public PresenceRecord() { }
        public void SetNativePtr(IntPtr self)
        {
            m_Self = self;
        }
        public IntPtr GetNativePtr()
        {
            return m_Self;
        }
        /// <summary>
        /// Disposes only the record's own native object; m_PresenceTitleRecords is not touched
        /// here.
        /// </summary>
        public void Dispose()
        {
            PresenceRecordPlugin.PresenceRecord_Dispose(m_Self);
        }
    }

    /// <summary>
    /// List of PresenceRecord whose length, elements and disposal come from native calls supplied
    /// through the three overrides that WrappedCachedList invokes.
    /// </summary>
    public class PresenceRecordList : WrappedCachedList<PresenceRecord>
    {
        public PresenceRecordList(IntPtr self) : base(self) { }
        public PresenceRecordList() : base() { }

        /// <summary>
        /// The index arrives as int and is cast to uint for the native GetAt; each call wraps the
        /// returned pointer in a new PresenceRecord.
        /// </summary>
        protected override PresenceRecord CreateIthElement(int i)
        {
            return new PresenceRecord(PresenceRecordListPlugin.PresenceRecordList_GetAt(m_Self, (uint)i));
        }
        /// <summary>
        /// Length comes from the native count; a native list of 3 records gives Length 3.
        /// </summary>
        protected override void SetupLength()
        {
            Length = PresenceRecordListPlugin.PresenceRecordList_Length(m_Self);
        }
        /// <summary>
        /// Releases the native list through its own dispose entry, separate from the per-record
        /// dispose.
        /// </summary>
        protected override void DisposeChild()
        {
            PresenceRecordListPlugin.PresenceRecordList_Dispose(m_Self);
        }
    }

    /// <summary>
    /// Each async method follows the same steps: build an operation around the callback, start the
    /// native call with a thunk and the operation's handle, and return the operation through
    /// Validate.
    /// </summary>
    public class PresenceService
    {
        public static GetObjectAsyncOp<PresenceRecord> GetPresenceAsync(Int32 userId, 
                                                                        string xboxUserId, 
                                                                        GetObjectAsyncOp<PresenceRecord>.GetObjectAsyncCallback callback)
        {
            var async = new GetObjectAsyncOp<PresenceRecord>(callback);

            // The handle from GetHandle is the userData that native code passes back to
            // ObjectGetPresenceAsyncThunk, and it is how that thunk finds this operation.
            return async.Validate(PresenceServicePlugin.PresenceService_GetPresenceAsync(
                                        userId,
                                        xboxUserId,
                                        new ObjectResultCallback(ObjectGetPresenceAsyncThunk),
                                        async.GetHandle()));
        }

        public static ActionAsyncOp SetPresenceAsync(Int32 userId, bool isUserActiveInTitle, PresenceData presenceData, ActionAsyncOp.ActionAsyncCallback callback)
        {
            // Unlike the getters, this operation receives the native logger, and its completion
            // runs through the shared ActionAsyncOp.GenericActionThunk instead of a thunk in this
            // class.
            var async = new ActionAsyncOp(callback, UnityPlugin.TextSystemsLog.LogCallbackException);

            // A null presenceData is sent as a zero pointer instead of causing an exception here.
            return async.Validate(PresenceServicePlugin.PresenceService_SetPresenceAsync(
                userId,
                isUserActiveInTitle,
                presenceData != null ? presenceData.GetNativePtr() : IntPtr.Zero,
                new GenericActionCallback(ActionAsyncOp.GenericActionThunk),
                async.GetHandle()));
        }

        public static GetObjectAsyncOp<PresenceRecordList> GetPresenceForMultipleUsersAsync(
            Int32 userId, 
            String[] xboxUserId, 
            GetObjectAsyncOp<PresenceRecordList>.GetObjectAsyncCallback callback)
        {
            var async = new GetObjectAsyncOp<PresenceRecordList>(callback);

            // A null array is sent with count 0; otherwise the count is the array length, so three
            // IDs give 3, and the marshaller sends each string as a UTF-16 pointer inside a native
            // array.
            uint xboxUserIdSize = (xboxUserId != null) ? (uint)xboxUserId.Length : 0;
            return async.Validate(PresenceServicePlugin.PresenceService_GetPresenceForMultipleUsersAsync(
                userId,
                xboxUserId,
                xboxUserIdSize,
                new ObjectResultCallback(ObjectGetPresenceForMultipleUsersAsyncThunk),
                async.GetHandle()));
        }

        /// <summary>
        /// Extended form with filters: deviceTypes is a raw pointer with a count the caller
        /// supplies, while the titleIds count is taken from the managed array.
        /// </summary>
        public static GetObjectAsyncOp<PresenceRecordList> GetPresenceForMultipleUsersAsyncEx(
            Int32 userId,
            String[] xboxUserId,
            IntPtr deviceTypes,
            uint numDeviceTypes,
            uint[] titleIds,
            UnityPlugin.PresenceDetailLevel detailLevel,
            bool onlineOnly,
            bool broadcastingOnly,
            GetObjectAsyncOp<PresenceRecordList>.GetObjectAsyncCallback callback)
        {
            var async = new GetObjectAsyncOp<PresenceRecordList>(callback);

            // Counts are derived as in the basic form; a null titleIds marshals as a null array
            // pointer with count 0.
            uint xboxUserIdSize = (xboxUserId != null) ? (uint)xboxUserId.Length : 0;
            uint numTitleIds = (titleIds != null) ? (uint)titleIds.Length : 0;
            return async.Validate(PresenceServicePlugin.PresenceService_GetPresenceForMultipleUsersAsyncEx(
                userId,
                xboxUserId, xboxUserIdSize,
                deviceTypes, numDeviceTypes,
                titleIds, numTitleIds,
                detailLevel,
                onlineOnly,
                broadcastingOnly,
                new ObjectResultCallback(ObjectGetPresenceForMultipleUsersAsyncExThunk),
                async.GetHandle()));
        }

        /// <summary>
        /// Selects users by social group rather than by explicit IDs; completion arrives in
        /// ObjectGetPresenceForSocialGroupAsyncThunk.
        /// </summary>
        public static GetObjectAsyncOp<PresenceRecordList> GetPresenceForSocialGroupAsync(
            Int32 userId,
            UnityPlugin.SocialGroupType socialGroup,
            GetObjectAsyncOp<PresenceRecordList>.GetObjectAsyncCallback callback)
        {
            var async = new GetObjectAsyncOp<PresenceRecordList>(callback);

            return async.Validate(PresenceServicePlugin.PresenceService_GetPresenceForSocialGroupAsync(
                userId,
                socialGroup,
                new ObjectResultCallback(ObjectGetPresenceForSocialGroupAsyncThunk),
                async.GetHandle()));
        }

        /// <summary>
        /// socialGroupOwnerXboxuserId crosses as a single UTF-16 string; the filter parameters
        /// mirror GetPresenceForMultipleUsersAsyncEx.
        /// </summary>
        public static GetObjectAsyncOp<PresenceRecordList> GetPresenceForSocialGroupAsyncEx(
            Int32 userId,
            UnityPlugin.SocialGroupType socialGroup,
            string socialGroupOwnerXboxuserId,
            IntPtr deviceTypes,
            uint numDeviceTypes,
            uint[] titleIds,
            UnityPlugin.PresenceDetailLevel detailLevel,
            bool onlineOnly,
            bool broadcastingOnly,
            GetObjectAsyncOp<PresenceRecordList>.GetObjectAsyncCallback callback)
        {
            var async = new GetObjectAsyncOp<PresenceRecordList>(callback);

            uint numTitleIds = (titleIds != null) ? (uint)titleIds.Length : 0;
            return async.Validate(PresenceServicePlugin.PresenceService_GetPresenceForSocialGroupAsyncEx(
                userId,
                socialGroup,
                socialGroupOwnerXboxuserId,
                deviceTypes, numDeviceTypes,
                titleIds, numTitleIds,
                detailLevel,
                onlineOnly,
                broadcastingOnly,
                new ObjectResultCallback(ObjectGetPresenceForSocialGroupAsyncExThunk),
                async.GetHandle()));
        }

        /// <summary>
        /// Synchronous: native presence data is created immediately and wrapped, and the returned
        /// object's Dispose releases it.
        /// </summary>
        public static PresenceData CreatePresenceData(string serviceConfigurationId,
                                                      string presenceId,
                                                      String[] presenceTokenIds)
        {
            // Token count follows the array length, or 0 for a null array.
            uint presenceTokenIdsLength = (presenceTokenIds != null) ? (uint)presenceTokenIds.Length : 0;
            IntPtr presenceDataPtr = PresenceServicePlugin.PresenceService_CreatePresenceData(
                serviceConfigurationId,
                presenceId,
                presenceTokenIds,
                presenceTokenIdsLength);
            // A zero pointer means native code produced no object, so the caller gets null rather
            // than a wrapper around zero.
            if (presenceDataPtr == IntPtr.Zero)
            {
                return null;
            }
            return new PresenceData(presenceDataPtr);
        }

        /// <summary>
        /// Native completion for GetPresenceAsync: if userData resolves to an operation, that
        /// operation is completed with the result code and object pointer and its handle is freed;
        /// if it resolves to null, nothing is completed or freed; any exception is logged natively.
        /// </summary>
        [UnityAOT.MonoPInvokeCallback(typeof(ObjectResultCallback))]
        public static void ObjectGetPresenceAsyncThunk(UInt32 result, IntPtr lresult, IntPtr userData)
        {
            try
            {
                GetObjectAsyncOp<PresenceRecord> async = AsyncOp<GetObjectAsyncOp<PresenceRecord>>.GetMyObject(userData);
                if (async != null)
                {
                    async.Complete(result, lresult);
                    // Runs after Complete, so the handle is still valid for the whole completion.
                    async.FreeHandle();
                }
            }
            catch (Exception e)
            {
                UnityPlugin.TextSystemsLog.LogCallbackException(UnityPlugin.Utils.FormatException(e));
            }

        }

        /// <summary>
        /// Same steps as ObjectGetPresenceAsyncThunk, but the operation carries a
        /// PresenceRecordList, matching GetPresenceForMultipleUsersAsync.
        /// </summary>
        [UnityAOT.MonoPInvokeCallback(typeof(ObjectResultCallback))]
        public static void ObjectGetPresenceForMultipleUsersAsyncThunk(UInt32 result, IntPtr lresult, IntPtr userData)
        {
            try
            {
                GetObjectAsyncOp<PresenceRecordList> async = AsyncOp<GetObjectAsyncOp<PresenceRecordList>>.GetMyObject(userData);
                if (async != null)
                {
                    async.Complete(result, lresult);
                    async.FreeHandle();
                }
            }
            catch (Exception e)
            {
                UnityPlugin.TextSystemsLog.LogCallbackException(UnityPlugin.Utils.FormatException(e));
            }

        }

        /// <summary>
        /// Completion for GetPresenceForMultipleUsersAsyncEx; the lookup type must match the
        /// GetObjectAsyncOp that method created.
        /// </summary>
        [UnityAOT.MonoPInvokeCallback(typeof(ObjectResultCallback))]
        public static void ObjectGetPresenceForMultipleUsersAsyncExThunk(UInt32 result, IntPtr lresult, IntPtr userData)
        {
            try
            {
                GetObjectAsyncOp<PresenceRecordList> async = AsyncOp<GetObjectAsyncOp<PresenceRecordList>>.GetMyObject(userData);
                if (async != null)
                {
                    async.Complete(result, lresult);
                    async.FreeHandle();
                }
            }
            catch (Exception e)
            {
                UnityPlugin.TextSystemsLog.LogCallbackException(UnityPlugin.Utils.FormatException(e));
            }

        }

        /// <summary>
        /// Completion for GetPresenceForSocialGroupAsync, following the same lookup, complete and
        /// free order.
        /// </summary>
        [UnityAOT.MonoPInvokeCallback(typeof(ObjectResultCallback))]
        public static void ObjectGetPresenceForSocialGroupAsyncThunk(UInt32 result, IntPtr lresult, IntPtr userData)
        {
            try
            {
                GetObjectAsyncOp<PresenceRecordList> async = AsyncOp<GetObjectAsyncOp<PresenceRecordList>>.GetMyObject(userData);
                if (async != null)
                {
                    async.Complete(result, lresult);
                    async.FreeHandle();
                }
            }
            catch (Exception e)
            {
                UnityPlugin.TextSystemsLog.LogCallbackException(UnityPlugin.Utils.FormatException(e));
            }

        }

        /// <summary>
        /// Completion for GetPresenceForSocialGroupAsyncEx, following the same lookup, complete and
        /// free order.
        /// </summary>
        [UnityAOT.MonoPInvokeCallback(typeof(ObjectResultCallback))]
        public static void ObjectGetPresenceForSocialGroupAsyncExThunk(UInt32 result, IntPtr lresult, IntPtr userData)
        {
            try
            {
                GetObjectAsyncOp<PresenceRecordList> async = AsyncOp<GetObjectAsyncOp<PresenceRecordList>>.GetMyObject(userData);
                if (async != null)
                {
                    async.Complete(result, lresult);
                    async.FreeHandle();
                }
            }
            catch (Exception e)
            {
                UnityPlugin.TextSystemsLog.LogCallbackException(UnityPlugin.Utils.FormatException(e));
            }

        }
    }

    /// <summary>
    /// Native accessors for PresenceData; the string getters return raw pointers that the wrapper
    /// converts through MarshalCachedString.
    /// </summary>
    public class PresenceDataPlugin
    {
        [DllImport("TextSystems", EntryPoint = "PresenceData_PresenceId")]
        public static extern IntPtr PresenceData_PresenceId(IntPtr self);

        [DllImport("TextSystems", EntryPoint = "PresenceData_ServiceConfigurationId")]
        public static extern IntPtr PresenceData_ServiceConfigurationId(IntPtr self);

        [DllImport("TextSystems", EntryPoint = "PresenceData_Dispose")]
        public static extern void PresenceData_Dispose(IntPtr self);

    }

    /// <summary>
    /// Extern declarations behind PresenceService; bools marked I1 cross as one byte, and string
    /// arrays marked [In] go as arrays of UTF-16 pointers that are not copied back.
    /// </summary>
    public class PresenceServicePlugin
    {
        [DllImport("TextSystems", EntryPoint = "PresenceService_GetPresenceAsync")]
        public static extern bool PresenceService_GetPresenceAsync(
            Int32 userId,
            [MarshalAs(UnmanagedType.LPWStr)] string xboxUserId,
            ObjectResultCallback callback,
            IntPtr userData);

        [DllImport("TextSystems", EntryPoint = "PresenceService_SetPresenceAsync")]
        public static extern bool PresenceService_SetPresenceAsync(
            Int32 userId,
            [MarshalAs(UnmanagedType.I1)] bool isUserActiveInTitle,
            IntPtr presenceData,
            GenericActionCallback callback,
            IntPtr userData);

        [DllImport("TextSystems", EntryPoint = "PresenceService_GetPresenceForMultipleUsersAsync")]
        public static extern bool PresenceService_GetPresenceForMultipleUsersAsync(
            Int32 userId,
            [In] [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] String[] xboxUserId,
            uint numXboxUserId,
            ObjectResultCallback callback,
            IntPtr userData);

        /// <summary>
        /// deviceTypes is passed as an untyped pointer with its own count, while titleIds is
        /// marshalled from a managed uint array.
        /// </summary>
        [DllImport("TextSystems", EntryPoint = "PresenceService_GetPresenceForMultipleUsersAsyncEx")]
        public static extern bool PresenceService_GetPresenceForMultipleUsersAsyncEx(
            Int32 userId,
            [In] [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] String[] xboxUserId,
            uint numXboxUserId,
            IntPtr deviceTypes,
            uint numDeviceTypes,
            [In] [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U4)] uint[] titleIds,
            uint numTitleIds,
            UnityPlugin.PresenceDetailLevel detailLevel,
            [MarshalAs(UnmanagedType.I1)] bool onlineOnly,
            [MarshalAs(UnmanagedType.I1)] bool broadcastingOnly,
            ObjectResultCallback callback,
            IntPtr userData);

        [DllImport("TextSystems", EntryPoint = "PresenceService_GetPresenceForSocialGroupAsync")]
        public static extern bool PresenceService_GetPresenceForSocialGroupAsync(
            Int32 userId,
            UnityPlugin.SocialGroupType socialGroup,
            ObjectResultCallback callback,
            IntPtr userData);

        [DllImport("TextSystems", EntryPoint = "PresenceService_GetPresenceForSocialGroupAsyncEx")]
        public static extern bool PresenceService_GetPresenceForSocialGroupAsyncEx(
            Int32 userId,
            UnityPlugin.SocialGroupType socialGroup,
            [MarshalAs(UnmanagedType.LPWStr)] string socialGroupOwnerXboxuserId,
            IntPtr deviceTypes,
            uint numDeviceTypes,
            [In] [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U4)] uint[] titleIds,
            uint numTitleIds,
            UnityPlugin.PresenceDetailLevel detailLevel,
            [MarshalAs(UnmanagedType.I1)] bool onlineOnly,
            [MarshalAs(UnmanagedType.I1)] bool broadcastingOnly,
            ObjectResultCallback callback,
            IntPtr userData);

        /// <summary>
        /// Returns a native pointer; CreatePresenceData treats zero as no object created.
        /// </summary>
        [DllImport("TextSystems", EntryPoint = "PresenceService_CreatePresenceData")]
        public static extern IntPtr PresenceService_CreatePresenceData(
            [MarshalAs(UnmanagedType.LPWStr)] string serviceConfigurationId,
            [MarshalAs(UnmanagedType.LPWStr)] string presenceId,
            [In] [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] String[] presenceTokenIds,
            uint numPresenceTokenIds);

    }
}
