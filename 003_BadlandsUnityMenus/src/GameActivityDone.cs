using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
namespace Badlands.Unity.Menus
{
    /// <summary>
    /// Counts the Android keyboard's Done key under the native GameActivity window without any Java: a counting
    /// wrapper is put in place of the text input connection's listener, and again whenever the keyboard builds a new
    /// connection.
    /// </summary>
    public static class GameActivityDone
    {
        /// <summary>
        /// Compared against the boxed int that onEditorAction receives as its only argument.
        /// </summary>
        private const int ImeActionDone = 6;          // EditorInfo.IME_ACTION_DONE.
        private const string GameActivityClass =
            "com.google.androidgamesdk.GameActivity";
        private const string SurfaceViewClass =
            "com.google.androidgamesdk.GameActivity$InputEnabledSurfaceView";
        private const string ConnectionClass =
            "com.google.androidgamesdk.gametextinput.InputConnection";
        private const string ListenerClass =
            "com.google.androidgamesdk.gametextinput.Listener";
        /// <summary>
        /// Holds every forwarder made, so none is collected while Java still calls into it.
        /// </summary>
        private static readonly List<Forwarder> Forwarders = new();
        /// <summary>
        /// Changed only through Interlocked and read through Volatile, since the proxy is called on
        /// a thread other than the one reading Dones.
        /// </summary>
        private static int dones;
        /// <summary>
        /// Set before Find runs, so the window is probed only once even when Find throws.
        /// </summary>
        private static bool asked;
        private static bool failed;
        private static AndroidJavaObject activity;
        private static AndroidJavaObject viewField;
        private static AndroidJavaObject connectionField;
        private static AndroidJavaObject listenerField;
        /// <summary>
        /// The connection whose listener was last wrapped; compared by JNI identity so the same
        /// connection is never wrapped twice.
        /// </summary>
        private static AndroidJavaObject wrapped;
        /// <summary>
        /// The Done key's actions counted ever since (0 on anything but the native GameActivity window). Read it
        /// against its value when a keyboard rises so a later rise does not read an earlier keyboard's Done.
        /// </summary>
        public static int Dones => Volatile.Read(ref dones);
        /// <summary>True under the GameActivity window, and once hooking it has failed.</summary>
        public static bool Under { get; private set; }
        /// <summary>True while the current input connection's listener is wrapped.</summary>
        public static bool Hooked { get; private set; }
        /// <summary>
        /// A listener that counts each Done action and passes every call on to the listener it replaced.
        /// </summary>
        private sealed class Forwarder : AndroidJavaProxy
        {
            private readonly AndroidJavaObject original;
            private readonly Dictionary<string, AndroidJavaObject> methods = new();

            /// <summary>
            /// Looks up the listener interface's methods by name, so each call can be passed on to the original.
            /// </summary>
            internal Forwarder(AndroidJavaObject original) : base(ListenerClass)
            {
                this.original = original;
                using (var type = ClassNamed(ListenerClass))
                    foreach (var method in type.Call<AndroidJavaObject[]>("getMethods"))
                        methods[method.Call<string>("getName")] = method;
            }

            public override IntPtr Invoke(string methodName, IntPtr javaArgs)
            {
                // Calls the listener interface does not declare, such as Object methods, go to the
                // proxy's own handling.
                if (!methods.TryGetValue(methodName, out var method)) return base.Invoke(methodName, javaArgs);
                // A Done is counted as it passes through onEditorAction.
                if (methodName == "onEditorAction" && javaArgs != IntPtr.Zero && AndroidJNI.GetArrayLength(javaArgs) == 1)
                {
                    // The argument is taken from the array and its local reference freed straight
                    // away, so repeated calls do not fill the JNI local reference table.
                    var arg = AndroidJNI.GetObjectArrayElement(javaArgs, 0);
                    AndroidJNIHelper.Unbox(arg, out int action);
                    AndroidJNI.DeleteLocalRef(arg);
                    // Only the Done action is counted; other actions such as Next or Go are passed
                    // on uncounted.
                    if (action == ImeActionDone) Interlocked.Increment(ref dones);
                }
                // Invoked by reflection on the original listener, so its return value, null for a
                // void method, goes back to Java as it was.
                var type = AndroidJNI.FindClass("java/lang/reflect/Method");
                try
                {
                    var invokeId = AndroidJNI.GetMethodID(type, "invoke",
                        "(Ljava/lang/Object;[Ljava/lang/Object;)Ljava/lang/Object;");
                    return AndroidJNI.CallObjectMethod(method.GetRawObject(), invokeId,
                        new[] { new jvalue { l = original.GetRawObject() }, new jvalue { l = javaArgs } });
                }
                finally { AndroidJNI.DeleteLocalRef(type); }
            }
        }

        /// <summary>
        /// Wraps the current input connection's listener when the keyboard has built a new connection, and does
        /// nothing more while it has not. Where the native window cannot be reached it stops trying at once.
        /// </summary>
        public static void Keep()
        {
            // Once failed, every later frame returns here without touching JNI again.
            if (Application.platform != RuntimePlatform.Android || failed) return;
            try
            {
                if (!asked)
                {
                    asked = true;
                    Find();
                }
                // Find can leave Under true and yet fail, when a field is missing; both are
                // checked.
                if (!Under || failed) return;
                AndroidJavaObject current;
                using (var view = Get(viewField, activity))
                    current = view is null ? null : Get(connectionField, view);
                // With no connection there is nothing wrapped to keep, so Hooked drops until the
                // keyboard builds one.
                if (current is null) { Hooked = false; return; }
                // Same connection as last time: its listener is already the forwarder, and
                // wrapping again would stack forwarders around each other.
                if (wrapped is not null && AndroidJNI.IsSameObject(wrapped.GetRawObject(), current.GetRawObject()))
                {
                    current.Dispose();
                    return;
                }
                var listener = Get(listenerField, current);
                if (listener is null) { current.Dispose(); Hooked = false; return; }
                var forwarder = new Forwarder(listener);
                // The forwarder must be held before the proxy is made, since the proxy does not
                // keep it alive on the managed side.
                Forwarders.Add(forwarder);  // And never removed: the proxy stays handed to Java as long as the process runs.
                var local = AndroidJNIHelper.CreateJavaProxy(forwarder);
                // The proxy's local reference can go once the field holds it, because the field
                // keeps it reachable from Java.
                Set(listenerField, current, local);
                AndroidJNI.DeleteLocalRef(local);
                // The previous connection is released only after the new one is hooked, so a throw
                // above leaves the old state intact.
                wrapped?.Dispose();
                wrapped = current;
                Hooked = true;
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        private static void Find()
        {
            using (var player = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                activity = player.GetStatic<AndroidJavaObject>("currentActivity");
            AndroidJavaObject activityClass;
            try { activityClass = ClassNamed(GameActivityClass); }
            catch (AndroidJavaException) { Under = false; return; }  // No GameActivity in the APK.
            using (activityClass)
                Under = activityClass is not null && activityClass.Call<bool>("isInstance", activity);
            if (!Under) return;
            using (var type = activity.Call<AndroidJavaObject>("getClass"))
            using (var surface = ClassNamed(SurfaceViewClass))
            using (var game = ClassNamed(ConnectionClass))
                (viewField, connectionField, listenerField) =
                    (FieldOfType(type, SurfaceViewClass), FieldOfType(surface, ConnectionClass), FieldOfType(game, ListenerClass));
            // A missing field counts as a failure, not as no GameActivity, so Under stays true and
            // the warning is logged once.
            if (viewField is null || connectionField is null || listenerField is null)
                Fail("GameActivity's text input has no " +
                    (viewField is null ? "surface view" : connectionField is null ? "input connection" : "listener") + " field");
        }

        private static void Fail(string why)
        {
            failed = true;
            // Under stays true on failure so callers still know they are on GameActivity and that
            // Done cannot be counted.
            Under = true;
            Hooked = false;
            Debug.LogWarning("Badlands: the keyboard's Done key cannot be told from the back key, " +
                "so Done only puts the keyboard away: " + why);
        }

        /// <summary>
        /// Loads a class through the activity's own class loader rather than <c>Class.forName</c>.
        /// </summary>
        private static AndroidJavaObject ClassNamed(string name)
        {
            // Class.forName from JNI would use the system loader, which cannot see the APK's
            // classes.
            using (var loader = activity.Call<AndroidJavaObject>("getClassLoader"))
                return loader.Call<AndroidJavaObject>("loadClass", name);
        }

        /// <summary>
        /// The first declared field whose type is <paramref name="typeName"/>, found by type rather than by name and
        /// made accessible, walking up from <paramref name="type"/> through its superclasses; null when none is.
        /// </summary>
        private static AndroidJavaObject FieldOfType(AndroidJavaObject type, string typeName)
        {
            using (var wanted = ClassNamed(typeName))
            {
                // A separate wrapper over the same class, so disposing it while walking up leaves
                // the caller's type usable.
                for (var seen = new AndroidJavaObject(type.GetRawObject()); seen is not null;)
                {
                    foreach (var field in seen.Call<AndroidJavaObject[]>("getDeclaredFields"))
                    {
                        bool found;
                        using (var fieldType = field.Call<AndroidJavaObject>("getType"))
                            found = wanted.Call<bool>("isAssignableFrom", fieldType);
                        if (found)
                        {
                            field.Call("setAccessible", true);
                            seen.Dispose();
                            return field;
                        }
                        // Fields that do not match are released at once; only the returned one is
                        // kept, and the caller owns it.
                        field.Dispose();
                    }
                    // getSuperclass returns null past Object, which ends the walk.
                    var parent = seen.Call<AndroidJavaObject>("getSuperclass");
                    seen.Dispose();
                    seen = parent;
                }
            }
            return null;
        }

        private static AndroidJavaObject Get(AndroidJavaObject field, AndroidJavaObject owner)
        {
            var fieldClass = AndroidJNI.FindClass("java/lang/reflect/Field");
            try
            {
                var getId = AndroidJNI.GetMethodID(fieldClass, "get", "(Ljava/lang/Object;)Ljava/lang/Object;");
                var value = AndroidJNI.CallObjectMethod(field.GetRawObject(), getId,
                    new[] { new jvalue { l = owner.GetRawObject() } });
                // A null field value becomes null here, and no wrapper is made.
                if (value == IntPtr.Zero) return null;
                var wrapper = new AndroidJavaObject(value);
                // The wrapper holds its own reference, so the local one can be freed.
                AndroidJNI.DeleteLocalRef(value);
                return wrapper;
            }
            finally { AndroidJNI.DeleteLocalRef(fieldClass); }
        }

        private static void Set(AndroidJavaObject field, AndroidJavaObject owner, IntPtr value)
        {
            var fieldClass = AndroidJNI.FindClass("java/lang/reflect/Field");
            try
            {
                var setId = AndroidJNI.GetMethodID(fieldClass, "set", "(Ljava/lang/Object;Ljava/lang/Object;)V");
                AndroidJNI.CallVoidMethod(field.GetRawObject(), setId,
                    new[] { new jvalue { l = owner.GetRawObject() }, new jvalue { l = value } });
            }
            finally { AndroidJNI.DeleteLocalRef(fieldClass); }
        }
    }
}
