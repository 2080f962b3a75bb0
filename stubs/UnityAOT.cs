// Stand-in for the members of Unity's plug-in runtime (namespace UnityAOT) that the TextSystems
// bindings call: the callback attribute, wrapped native objects and lists, and the async ops that
// carry a native completion back to the game's callback. Unity is not here; this lets them run.
using System;
using System.Runtime.InteropServices;

namespace UnityAOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }

    public interface IWrappedObject
    {
        void SetNativePtr(IntPtr self);
        IntPtr GetNativePtr();
    }

    public delegate void ObjectResultCallback(uint result, IntPtr lresult, IntPtr userData);

    public delegate void GenericActionCallback(uint result, IntPtr userData);

    // A native list: Length, and an indexer that creates each element once and keeps it.
    public abstract class WrappedCachedList<T> : IWrappedObject, IDisposable where T : class
    {
        protected IntPtr m_Self = IntPtr.Zero;
        uint m_Length;
        T[] m_Items;

        public WrappedCachedList()
        {
        }

        public WrappedCachedList(IntPtr self)
        {
            SetNativePtr(self);
        }

        public uint Length
        {
            get { return (uint)Items().Length; }
            protected set { m_Length = value; }
        }

        public T this[int i]
        {
            get
            {
                T[] items = Items();
                return items[i] ?? (items[i] = CreateIthElement(i));
            }
        }

        T[] Items()
        {
            if (m_Items == null)
            {
                SetupLength();
                m_Items = new T[m_Length];
            }
            return m_Items;
        }

        public void SetNativePtr(IntPtr self)
        {
            m_Self = self;
            m_Items = null;
        }

        public IntPtr GetNativePtr()
        {
            return m_Self;
        }

        public void Dispose()
        {
            DisposeChild();
        }

        protected abstract T CreateIthElement(int i);
        protected abstract void SetupLength();
        protected abstract void DisposeChild();
    }

    // An operation handed to native code as userData: a handle to the op, freed once it completes.
    public abstract class AsyncOp<T> where T : class
    {
        GCHandle m_Handle;

        public IntPtr GetHandle()
        {
            if (!m_Handle.IsAllocated)
            {
                m_Handle = GCHandle.Alloc(this);
            }
            return GCHandle.ToIntPtr(m_Handle);
        }

        public void FreeHandle()
        {
            if (m_Handle.IsAllocated)
            {
                m_Handle.Free();
            }
        }

        public static T GetMyObject(IntPtr userData)
        {
            return userData == IntPtr.Zero ? null : GCHandle.FromIntPtr(userData).Target as T;
        }

        // The op when the native call started; when it could not start, no completion will come.
        public T Validate(bool started)
        {
            if (started)
            {
                return this as T;
            }
            FreeHandle();
            return null;
        }
    }

    public class GetObjectAsyncOp<T> : AsyncOp<GetObjectAsyncOp<T>> where T : IWrappedObject, new()
    {
        public delegate void GetObjectAsyncCallback(T result, GetObjectAsyncOp<T> op, uint resultCode);

        readonly GetObjectAsyncCallback m_Callback;

        public GetObjectAsyncOp(GetObjectAsyncCallback callback)
        {
            m_Callback = callback;
        }

        public void Complete(uint result, IntPtr lresult)
        {
            T wrapped = default(T);
            if (result == 0 && lresult != IntPtr.Zero)
            {
                wrapped = new T();
                wrapped.SetNativePtr(lresult);
            }
            if (m_Callback != null)
            {
                m_Callback(wrapped, this, result);
            }
        }
    }

    public class ActionAsyncOp : AsyncOp<ActionAsyncOp>
    {
        public delegate void ActionAsyncCallback(ActionAsyncOp op, uint result);

        readonly ActionAsyncCallback m_Callback;
        readonly Action<string> m_LogException;

        public ActionAsyncOp(ActionAsyncCallback callback, Action<string> logException)
        {
            m_Callback = callback;
            m_LogException = logException;
        }

        [MonoPInvokeCallback(typeof(GenericActionCallback))]
        public static void GenericActionThunk(uint result, IntPtr userData)
        {
            ActionAsyncOp op = GetMyObject(userData);
            if (op == null)
            {
                return;
            }
            try
            {
                if (op.m_Callback != null)
                {
                    op.m_Callback(op, result);
                }
            }
            catch (Exception e)
            {
                op.m_LogException(UnityPlugin.Utils.FormatException(e));
            }
            finally
            {
                op.FreeHandle();
            }
        }
    }
}
