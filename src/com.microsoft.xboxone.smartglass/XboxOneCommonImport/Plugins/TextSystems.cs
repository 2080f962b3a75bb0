/*
 * Declares P/Invoke bindings into the native library loaded as "TextSystems", plus managed
 * wrappers around the native handles it returns, for presence title records and string
 * verification. The Plugin classes are bare extern entry points that take a native pointer called
 * self. The wrapper classes keep that pointer in m_Self and call the entry points when a property
 * is read, caching strings, the broadcast record and the date. StringService starts verification
 * by creating a GetObjectAsyncOp and handing its handle to native code as userData; a static thunk
 * later turns that handle back into the op, completes it and frees the handle. The list wrappers
 * derive from WrappedCachedList and supply only the length, element creation and disposal.
 */
using System;
using System.Runtime.InteropServices;

using UnityAOT;
using UnityPlugin;

namespace TextSystems {
  // Delegates/structs
  public delegate void OnPresenceSetCallback(bool wasSetOk, int resultCode);
  /// <summary>
  /// Callback signature with a changed flag and a native-sized integer result; nint matches pointer
  /// width, so the result can carry a native pointer.
  /// </summary>
  public delegate void OnWordFilterComplete(bool wasChanged, nint result);
  public delegate void VirtualKeyboardInputStringCallback(int resultType, int resultCode, nint resultData);
  /// <summary>
  /// ResultCode casts the native uint straight to this enum, so these numbers must equal the native
  /// codes; an unlisted number still casts without error and gives an unnamed value.
  /// </summary>
  public enum VerifyStringResultCode
  {
    Success = 0,
    Offensive = 1,
    TooLong = 2,
    UnknownError = 3
  }
  /// <summary>
  /// Values are explicit and not contiguous, so a new member needs its exact native number, not the
  /// next integer.
  /// </summary>
  public enum VirtualKeyboardInputScope
  {
    Default = 0,
    Url = 1,
    EmailSmtpAddress = 5,
    Number = 29,
    Password = 31,
    TelephoneNumber = 32,
    Search = 50
  }
  
  // Plugin Methods
  public class PresenceTitleRecordPlugin {
      /// <summary>
      /// Every entry point here takes the native record as self; nint returns are native pointers
      /// that the wrapper marshals into strings or wrapper objects.
      /// </summary>
      [DllImportAttribute("TextSystems", EntryPoint="PresenceTitleRecord_BroadcastRecord")]
      public static extern nint PresenceTitleRecord_BroadcastRecord (nint self);    
      
      [DllImportAttribute("TextSystems", EntryPoint="PresenceTitleRecord_DeviceType")]
      public static extern uint PresenceTitleRecord_DeviceType (nint self);    
      
      /// <summary>
      /// Returns an int rather than bool; IsTitleActive treats only the value 1 as true.
      /// </summary>
      [DllImportAttribute("TextSystems", EntryPoint="PresenceTitleRecord_IsTitleActive")]
      public static extern int PresenceTitleRecord_IsTitleActive (nint self);    
      
      [DllImportAttribute("TextSystems", EntryPoint="PresenceTitleRecord_Presence")]
      public static extern nint PresenceTitleRecord_Presence (nint self);    
      
      [DllImportAttribute("TextSystems", EntryPoint="PresenceTitleRecord_TitleId")]
      public static extern uint PresenceTitleRecord_TitleId (nint self);    
      
      [DllImportAttribute("TextSystems", EntryPoint="PresenceTitleRecord_TitleName")]
      public static extern nint PresenceTitleRecord_TitleName (nint self);    
      
      [DllImportAttribute("TextSystems", EntryPoint="PresenceTitleRecord_TitleViewState")]
      public static extern uint PresenceTitleRecord_TitleViewState (nint self);    
      
      /// <summary>
      /// The date comes back as a raw 64-bit value; LastModifiedDate converts it with
      /// Utils.MarshalCachedDateTime.
      /// </summary>
      [DllImportAttribute("TextSystems", EntryPoint="PresenceTitleRecord_LastModifiedDate")]
      public static extern UInt64 PresenceTitleRecord_LastModifiedDate (nint self);    
      
      [DllImportAttribute("TextSystems", EntryPoint="PresenceTitleRecord_Dispose")]
      public static extern void PresenceTitleRecord_Dispose (nint self);    
      
  }

  public class PresenceBroadcastRecordPlugin {
      [DllImportAttribute("TextSystems", EntryPoint="PresenceBroadcastRecord_BroadcastId")]
      public static extern nint PresenceBroadcastRecord_BroadcastId (nint self);    
      
      [DllImportAttribute("TextSystems", EntryPoint="PresenceBroadcastRecord_Provider")]
      public static extern nint PresenceBroadcastRecord_Provider (nint self);    
      
      [DllImportAttribute("TextSystems", EntryPoint="PresenceBroadcastRecord_Session")]
      public static extern nint PresenceBroadcastRecord_Session (nint self);    
      
      [DllImportAttribute("TextSystems", EntryPoint="PresenceBroadcastRecord_StartTime")]
      public static extern UInt64 PresenceBroadcastRecord_StartTime (nint self);    
      
      [DllImportAttribute("TextSystems", EntryPoint="PresenceBroadcastRecord_ViewerCount")]
      public static extern uint PresenceBroadcastRecord_ViewerCount (nint self);    
      
      [DllImportAttribute("TextSystems", EntryPoint="PresenceBroadcastRecord_Dispose")]
      public static extern void PresenceBroadcastRecord_Dispose (nint self);    
  }
    
  public class PresenceRecordListPlugin {
      /// <summary>
      /// Same Length/GetAt/Dispose shape as VerifyStringResultListPlugin, with a uint index into
      /// the native list.
      /// </summary>
      [DllImportAttribute("TextSystems", EntryPoint="PresenceRecordList_Length")]
      public static extern uint PresenceRecordList_Length(nint self);      

      [DllImportAttribute("TextSystems", EntryPoint="PresenceRecordList_GetAt")]
      public static extern nint PresenceRecordList_GetAt(nint self, uint idx);
      
      [DllImportAttribute("TextSystems", EntryPoint="PresenceRecordList_Dispose")]
      public static extern void PresenceRecordList_Dispose(nint self);

  }

  public class VerifyStringResultPlugin {
      [DllImportAttribute("TextSystems", EntryPoint="VerifyStringResult_FirstOffendingSubstring")]
      public static extern nint VerifyStringResult_FirstOffendingSubstring (nint self);    
      
      /// <summary>
      /// Raw code that VerifyStringResult.ResultCode casts to VerifyStringResultCode.
      /// </summary>
      [DllImportAttribute("TextSystems", EntryPoint="VerifyStringResult_ResultCode")]
      public static extern uint VerifyStringResult_ResultCode (nint self);    
      
      [DllImportAttribute("TextSystems", EntryPoint="VerifyStringResult_Dispose")]
      public static extern void VerifyStringResult_Dispose (nint self);

  }

  public class VerifyStringResultListPlugin {
      [DllImportAttribute("TextSystems", EntryPoint="VerifyStringResultList_Length")]
      public static extern uint VerifyStringResultList_Length(nint self);      

      [DllImportAttribute("TextSystems", EntryPoint="VerifyStringResultList_GetAt")]
      public static extern nint VerifyStringResultList_GetAt(nint self, uint idx);
      
      [DllImportAttribute("TextSystems", EntryPoint="VerifyStringResultList_Dispose")]
      public static extern void VerifyStringResultList_Dispose(nint self);

  }

  public class StringServicePlugin {
      /// <summary>
      /// LPWStr passes toVerify as a null-terminated UTF-16 pointer. The bool return reports
      /// whether the request started, and userData is handed back unchanged to the callback.
      /// </summary>
      [DllImportAttribute("TextSystems", EntryPoint="StringService_VerifyStringAsync")]
      public static extern bool StringService_VerifyStringAsync(int userId, 
                                                                [MarshalAs(UnmanagedType.LPWStr)] string toVerify, 
                                                                ObjectResultCallback callback,
                                                                nint userData);
      /// <summary>
      /// The array goes in as a pointer to LPWStr elements in the In direction only. Native code
      /// gets no length with the pointer, so numToVerify must carry the element count.
      /// </summary>
      [DllImportAttribute("TextSystems", EntryPoint="StringService_VerifyStringsAsync")]
      public static extern bool StringService_VerifyStringsAsync(
        int userId, 
        [MarshalAs(UnmanagedType.LPArray, ArraySubType=UnmanagedType.LPWStr), In]
        string[] toVerify, 
        uint numToVerify, 
        ObjectResultCallback callback,
        nint userData);
  }

  // Plugin Implementation wrappers
  public class PresenceTitleRecord : IWrappedObject, IDisposable {
    /// <summary>
    /// Wraps an existing native handle; the wrapper then calls the plugin with it on each property
    /// read.
    /// </summary>
    public PresenceTitleRecord(IntPtr self) { SetNativePtr(self); }
    /// <summary>
    /// Empty wrapper whose pointer is zero until SetNativePtr is called.
    /// </summary>
    public PresenceTitleRecord() { this.m_Self = System.IntPtr.Zero; }
    
    public void SetNativePtr(IntPtr self) {
        this.m_Self = self;
    }
    
    public System.IntPtr GetNativePtr() {
	    return this.m_Self;
    }

    private IntPtr m_Self = System.IntPtr.Zero;
    
    /// <summary>
    /// Built lazily: on the first read the native broadcast record is wrapped and stored. If native
    /// code returns zero, the field stays null, null is returned, and the next read asks native
    /// code again.
    /// </summary>
    public PresenceBroadcastRecord BroadcastRecord { 
        get {
	      if( m_BroadcastRecord == null) {
	        IntPtr result = TextSystems.PresenceTitleRecordPlugin.PresenceTitleRecord_BroadcastRecord(this.m_Self);
	        if( result != IntPtr.Zero) 
	          m_BroadcastRecord = new PresenceBroadcastRecord(result);
	      }
	      return m_BroadcastRecord; 
	      
	    }
	}

    private PresenceBroadcastRecord m_BroadcastRecord;
    
    public UnityPlugin.PresenceDeviceType DeviceType { 
        // The native uint is cast directly to UnityPlugin.PresenceDeviceType with no range check.
        get {return (UnityPlugin.PresenceDeviceType) TextSystems.PresenceTitleRecordPlugin.PresenceTitleRecord_DeviceType(this.m_Self); }
    }

    

    public bool IsTitleActive { 
        // Any value other than 1, including 2 or -1, reads as false.
        get {return TextSystems.PresenceTitleRecordPlugin.PresenceTitleRecord_IsTitleActive(this.m_Self) == 1; }
    }

    

    public string Presence { 
        get {
                // Passes the backing field by ref together with a lambda that fetches the native
                // string pointer, so Utils.MarshalCachedString decides whether to call native code
                // or reuse m_Presence.
                return UnityPlugin.Utils.MarshalCachedString(ref m_Presence, () => {
                    return TextSystems.PresenceTitleRecordPlugin.PresenceTitleRecord_Presence(this.m_Self);
                }); }
    }

    private string m_Presence = null;

    public uint TitleId { 
        get {return TextSystems.PresenceTitleRecordPlugin.PresenceTitleRecord_TitleId(this.m_Self); }
    }

    

    public string TitleName { 
        get {
                return UnityPlugin.Utils.MarshalCachedString(ref m_TitleName, () => {
                    return TextSystems.PresenceTitleRecordPlugin.PresenceTitleRecord_TitleName(this.m_Self);
                }); }
    }

    private string m_TitleName = null;

    public PresenceTitleViewState TitleViewState { 
        get {return (PresenceTitleViewState) TextSystems.PresenceTitleRecordPlugin.PresenceTitleRecord_TitleViewState(this.m_Self); }
    }

    

    public System.DateTime LastModifiedDate { 
        get {
                return UnityPlugin.Utils.MarshalCachedDateTime(ref m_LastModifiedDate, () => {
                    return TextSystems.PresenceTitleRecordPlugin.PresenceTitleRecord_LastModifiedDate(this.m_Self);
                }); }
    }
    
    private System.DateTime m_LastModifiedDate;
    
    /// <summary>
    /// Releases the native record through the plugin; the cached managed values stay in their
    /// fields.
    /// </summary>
    public void Dispose() {
      TextSystems.PresenceTitleRecordPlugin.PresenceTitleRecord_Dispose(this.m_Self);
      
    }
    


  }

  /// <summary>
  /// WrappedCachedList calls these overrides. Here they go through PresenceRecordPlugin entry
  /// points for the title records of a presence record, with m_Self as the owning handle.
  /// </summary>
  public class PresenceTitleRecordList : WrappedCachedList<TextSystems.PresenceTitleRecord> {
      public PresenceTitleRecordList(IntPtr self) : base(self) {}
      public PresenceTitleRecordList() : base() {}
      protected override TextSystems.PresenceTitleRecord CreateIthElement(int i) {
        // The int index is cast to the uint the native GetAt expects; each call wraps the returned
        // pointer in a new PresenceTitleRecord.
        return new TextSystems.PresenceTitleRecord(TextSystems.PresenceRecordPlugin.PresenceRecord_PresenceTitleRecords_GetAt(m_Self, (uint)i));
      }
    
      protected override void SetupLength() {
        Length = TextSystems.PresenceRecordPlugin.PresenceRecord_PresenceTitleRecords_Length(m_Self);
      }
      
    
      protected override void DisposeChild() {
        TextSystems.PresenceRecordPlugin.PresenceRecord_PresenceTitleRecords_Dispose(m_Self);
      }
      
   }

  public class StringService {
    
    /// <summary>
    /// The request is built around the caller's callback, and its handle travels to native code as
    /// userData. Validate receives the native bool showing whether the call was accepted, and its
    /// result is returned to the caller.
    /// </summary>
    public static GetObjectAsyncOp<VerifyStringResult> VerifyStringAsync(int userId, string toVerify, GetObjectAsyncOp<VerifyStringResult>.GetObjectAsyncCallback callback) {
      GetObjectAsyncOp<VerifyStringResult> request = new GetObjectAsyncOp<VerifyStringResult>(callback);
      return request.Validate(TextSystems.StringServicePlugin.StringService_VerifyStringAsync(userId, toVerify, ObjectVerifyStringAsyncThunk, request.GetHandle()));
    }
    
    public static GetObjectAsyncOp<VerifyStringResultList> VerifyStringsAsync(int userId, string[] toVerify, GetObjectAsyncOp<VerifyStringResultList>.GetObjectAsyncCallback callback) {
      GetObjectAsyncOp<VerifyStringResultList> request = new GetObjectAsyncOp<VerifyStringResultList>(callback);
      // A null array is sent with a count of 0 instead of throwing on Length; otherwise the count
      // equals the array length, e.g. 3 for three strings.
      return request.Validate(TextSystems.StringServicePlugin.StringService_VerifyStringsAsync(userId, toVerify, (uint)(toVerify == null ? 0 : toVerify.Length), ObjectVerifyStringsAsyncThunk, request.GetHandle()));
    }
    
    /// <summary>
    /// The attribute marks this static method as callable from native code under Mono AOT; the
    /// delegate passed to native code is this method.
    /// </summary>
    [MonoPInvokeCallback(typeof(UnityAOT.ObjectResultCallback))]
    public static void ObjectVerifyStringAsyncThunk(uint result, IntPtr lresult, IntPtr userData) {
      try {
        // Recovers the op whose handle was sent as userData; a null result means no op was found,
        // and nothing is done.
        GetObjectAsyncOp<TextSystems.VerifyStringResult> request = AsyncOp<GetObjectAsyncOp<TextSystems.VerifyStringResult> >.GetMyObject(userData);
        if(request != null) {
	      // Complete runs before FreeHandle so the op is still reachable while it handles the
	      // native result and pointer.
	      request.Complete(result, lresult);
	      request.FreeHandle();
	    }
      } catch (System.Exception e) {
        // Exceptions are caught here and logged instead of passing back into the native caller.
        UnityPlugin.TextSystemsLog.LogCallbackException(UnityPlugin.Utils.FormatException(e));
      }
    }
    
    [MonoPInvokeCallback(typeof(UnityAOT.ObjectResultCallback))]
    public static void ObjectVerifyStringsAsyncThunk(uint result, IntPtr lresult, IntPtr userData) {
      try {
        GetObjectAsyncOp<TextSystems.VerifyStringResultList> request = AsyncOp<GetObjectAsyncOp<TextSystems.VerifyStringResultList> >.GetMyObject(userData);
        if(request != null) {
	      request.Complete(result, lresult);
	      request.FreeHandle();
	    }
      } catch (System.Exception e) {
        UnityPlugin.TextSystemsLog.LogCallbackException(UnityPlugin.Utils.FormatException(e));
      }
    }
  }

  public class VerifyStringResult : IWrappedObject, IDisposable {
    public VerifyStringResult(IntPtr self) { SetNativePtr(self); }
    public VerifyStringResult() { this.m_Self = System.IntPtr.Zero; }
    
    public void SetNativePtr(IntPtr self) {
        this.m_Self = self;
    }
    
    public System.IntPtr GetNativePtr() {
	    return this.m_Self;
    }

    private IntPtr m_Self = System.IntPtr.Zero;
    
    /// <summary>
    /// Lazily marshalled and cached through Utils.MarshalCachedString, like
    /// PresenceTitleRecord.Presence.
    /// </summary>
    public string FirstOffendingSubstring { 
        get {
                return UnityPlugin.Utils.MarshalCachedString(ref m_FirstOffendingSubstring, () => {
                    return TextSystems.VerifyStringResultPlugin.VerifyStringResult_FirstOffendingSubstring(this.m_Self);
                }); }
    }

    private string m_FirstOffendingSubstring = null;

    public VerifyStringResultCode ResultCode { 
        // Cast from the native uint with no range check; a code outside 0–3 gives an unnamed enum
        // value.
        get {return (VerifyStringResultCode) TextSystems.VerifyStringResultPlugin.VerifyStringResult_ResultCode(this.m_Self); }
    }

    

    
    /// <summary>
    /// Frees the native result; a cached FirstOffendingSubstring remains readable from the field.
    /// </summary>
    public void Dispose() {
      TextSystems.VerifyStringResultPlugin.VerifyStringResult_Dispose(this.m_Self);
      
    }
    


  }

  public class VerifyStringResultList : WrappedCachedList<TextSystems.VerifyStringResult> {
      public VerifyStringResultList(IntPtr self) : base(self) {}
      public VerifyStringResultList() : base() {}
      protected override TextSystems.VerifyStringResult CreateIthElement(int i) {
        // Each call asks native code for element i with a uint index and wraps it in a new
        // VerifyStringResult.
        return new TextSystems.VerifyStringResult(TextSystems.VerifyStringResultListPlugin.VerifyStringResultList_GetAt(m_Self, (uint)i));
      }
    
      protected override void SetupLength() {
        Length = TextSystems.VerifyStringResultListPlugin.VerifyStringResultList_Length(m_Self);
      }
      
    
      /// <summary>
      /// Disposes the native list through its own entry point; the base class decides when this is
      /// called.
      /// </summary>
      protected override void DisposeChild() {
        TextSystems.VerifyStringResultListPlugin.VerifyStringResultList_Dispose(m_Self);
      }
      
   }

}
