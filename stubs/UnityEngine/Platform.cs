// Stands in for the Unity engine: profiling markers, job handles, native arrays, AOT callback marks and the Android Java bridge (absent off Android).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public void Begin() { }
        public void Begin(UnityEngine.Object context) { }
        public void End() { }
        public AutoScope Auto() => default;
        public readonly struct AutoScope : IDisposable { public void Dispose() { } }
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
        public bool IsCompleted => true;
        /// <summary>
        /// Returns at once, and IsCompleted is always true here. Unity's Complete instead blocks
        /// until the scheduled job has run.
        /// </summary>
        public void Complete() { }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] items;
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { items = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }
        public int Length => items?.Length ?? 0;
        public bool IsCreated => items != null;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public T[] ToArray() => (T[])items.Clone();
        /// <summary>
        /// Copies only as many items as the shorter array holds. Unity's CopyFrom throws unless
        /// both lengths match.
        /// </summary>
        public void CopyFrom(T[] a) => Array.Copy(a, items, Math.Min(a.Length, Length));
        public void CopyTo(T[] a) => Array.Copy(items, a, Math.Min(a.Length, Length));
        public void Dispose() { items = null; }
        /// <summary>
        /// The overloads without a length copy only the shorter length. Unity's NativeArray.Copy
        /// throws when the two lengths differ.
        /// </summary>
        public static void Copy(NativeArray<T> src, T[] dst) => Array.Copy(src.items, dst, Math.Min(src.Length, dst.Length));
        public static void Copy(NativeArray<T> src, T[] dst, int length) => Array.Copy(src.items, dst, length);
        public static void Copy(T[] src, NativeArray<T> dst) => Array.Copy(src, dst.items, Math.Min(src.Length, dst.Length));
        public static void Copy(T[] src, NativeArray<T> dst, int length) => Array.Copy(src, dst.items, length);
        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length) => Array.Copy(src.items, srcIndex, dst, dstIndex, length);
        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) => Array.Copy(src, srcIndex, dst.items, dstIndex, length);
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? new T[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute { public MonoPInvokeCallbackAttribute(Type type) { } }
}

namespace UnityEngine
{
    // The Java bridge exists only on Android; elsewhere every use fails as the engine's does.
    public class AndroidJavaObject : IDisposable
    {
        protected static Exception Absent() => new PlatformNotSupportedException("Android Java objects are only available on Android.");
        public AndroidJavaObject(string className, params object[] args) => throw Absent();
        internal AndroidJavaObject() { }
        public AndroidJavaObject(IntPtr jobject) => throw Absent();
        public void Call(string method, params object[] args) => throw Absent();
        public T Call<T>(string method, params object[] args) => throw Absent();
        public void CallStatic(string method, params object[] args) => throw Absent();
        public T CallStatic<T>(string method, params object[] args) => throw Absent();
        public T Get<T>(string field) => throw Absent();
        public void Set<T>(string field, T value) => throw Absent();
        public T GetStatic<T>(string field) => throw Absent();
        public void SetStatic<T>(string field, T value) => throw Absent();
        public IntPtr GetRawObject() => IntPtr.Zero;
        public void Dispose() { }
    }
    public sealed class AndroidJavaException : Exception { public AndroidJavaException(string message, string javaStackTrace) : base(message) { } }
    public class AndroidJavaClass : AndroidJavaObject { public AndroidJavaClass(string className) => throw Absent(); }
    public class AndroidJavaProxy
    {
        public readonly AndroidJavaClass javaInterface;
        public AndroidJavaProxy(string javaInterface) { }
        public AndroidJavaProxy(AndroidJavaClass javaInterface) { this.javaInterface = javaInterface; }
        public virtual AndroidJavaObject Invoke(string methodName, object[] args) => null;
        public virtual AndroidJavaObject Invoke(string methodName, AndroidJavaObject[] javaArgs) => null;
        public virtual IntPtr Invoke(string methodName, IntPtr javaArgs) => IntPtr.Zero;
        public virtual bool equals(AndroidJavaObject obj) => false;
        public virtual int hashCode() => GetHashCode();
        public virtual string toString() => ToString();
    }
    public struct jvalue { public bool z; public sbyte b; public char c; public short s; public int i; public long j; public float f; public double d; public IntPtr l; }
    public static class AndroidJNI
    {
        static Exception Absent() => new PlatformNotSupportedException("JNI is only available on Android.");
        public static IntPtr FindClass(string name) => throw Absent();
        public static IntPtr GetMethodID(IntPtr cls, string name, string sig) => throw Absent();
        public static IntPtr CallObjectMethod(IntPtr obj, IntPtr method, jvalue[] args) => throw Absent();
        public static void CallVoidMethod(IntPtr obj, IntPtr method, jvalue[] args) => throw Absent();
        public static int GetArrayLength(IntPtr array) => throw Absent();
        public static IntPtr GetObjectArrayElement(IntPtr array, int i) => throw Absent();
        public static void DeleteLocalRef(IntPtr obj) { }
        public static bool IsSameObject(IntPtr a, IntPtr b) => a == b;
    }
    public static class AndroidJNIHelper
    {
        public static IntPtr CreateJavaProxy(AndroidJavaProxy proxy) => throw new PlatformNotSupportedException("JNI is only available on Android.");
        public static void Unbox<T>(IntPtr obj, out T value) => throw new PlatformNotSupportedException("JNI is only available on Android.");
    }
}
