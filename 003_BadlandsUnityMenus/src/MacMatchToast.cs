/*
 * Shows a macOS match-offer notification through the UserNotifications framework, driving it
 * entirely through Objective-C runtime calls. Center loads the framework on first use, fetches the
 * notification center, attaches a delegate built by Listener, and caches the result. AskAsync asks
 * for permission once with a hand-built block. Post and Remove work on a single notification
 * identifier. All state is static and shared by every instance: the cached center, the permission
 * task, the click callback, and the synchronization context that Post records so a click can be
 * delivered back on that thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Badlands.Unity.Menus
{
    /// <inheritdoc />
    /// <remarks>
    /// Reached through <c>libobjc.A.dylib</c>, which every macOS program links against. The delegate's
    /// handlers below are registered the way an Objective-C class registers its methods, with their
    /// type encodings.
    /// </remarks>
    public sealed class MacMatchToast : IMatchToast
    {
        /// <summary>
        /// Post and Remove both use this identifier, so Remove clears whatever Post delivered or
        /// queued.
        /// </summary>
        public const string Identifier = "badlands.match-offer";

        /// <summary>
        /// Listener first looks this class up by name, so it is allocated and registered at most
        /// once per process.
        /// </summary>
        public const string DelegateClass = "BadlandsMatchToastDelegate";

        private const string ObjectiveC = "/usr/lib/libobjc.A.dylib";

        private const string LibSystem = "/usr/lib/libSystem.B.dylib";

        private const string Framework = "/System/Library/Frameworks/UserNotifications.framework/UserNotifications";

        /// <summary>
        /// Passed as the dlopen mode: 2 is RTLD_NOW on macOS, which resolves every symbol at load
        /// time.
        /// </summary>
        private const int LoadNow = 2;

        /// <summary>
        /// Authorization options for sound (bit 1) and alert (bit 2): 2 | 4 = 6.
        /// </summary>
        public const ulong AlertAndSound = (1UL << 1) | (1UL << 2);

        /// <summary>
        /// Presentation options 16 | 8 | 2 = 26 (banner, list and sound), handed to the
        /// will-present handler so the offer still appears while the game is in front.
        /// </summary>
        public const ulong PresentAsBanner = (1UL << 4) | (1UL << 3) | (1UL << 1);

        /// <summary>
        /// Block flags from the blocks ABI: this marks the block as global, so the runtime never
        /// copies or frees it.
        /// </summary>
        private const int GlobalBlock = 0x10000000;

        /// <summary>
        /// Tells the runtime that the descriptor carries a type-encoding string.
        /// </summary>
        private const int BlockHasSignature = 1 << 30;

        /// <summary>
        /// RTLD_DEFAULT on macOS, which makes dlsym search every loaded image.
        /// </summary>
        private static readonly IntPtr Anywhere = new IntPtr(-2);

        /// <summary>
        /// Stays zero after a failed lookup, so the next call tries again; once set, it is never
        /// cleared.
        /// </summary>
        private static IntPtr center;

        /// <summary>
        /// Built on first use and never freed, so the native side can keep the pointer for the life
        /// of the process.
        /// </summary>
        private static IntPtr authorizationBlock;

        /// <summary>
        /// Created by the first AskAsync that finds a center and never reset, so every later call
        /// returns the same task.
        /// </summary>
        private static TaskCompletionSource<bool> asking;

        /// <summary>
        /// Recorded by Post; clicks are posted to this context when it is set.
        /// </summary>
        private static SynchronizationContext mainThread;

        /// <summary>
        /// Static, so the callback from the most recently constructed instance serves every
        /// notification.
        /// </summary>
        private static Action clickedNow;

        /// <summary>
        /// Matches the block encoding "v@?B@": the block itself, a BOOL, and an NSError.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void AuthorizationAnswer(IntPtr block,
            [MarshalAs(UnmanagedType.U1)] bool granted, IntPtr error);

        /// <summary>
        /// An Objective-C method implementation receives self and the selector before the method's
        /// own arguments.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ResponseHandler(IntPtr self, IntPtr selector, IntPtr center, IntPtr response,
            IntPtr done);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void PresentHandler(IntPtr self, IntPtr selector, IntPtr center, IntPtr notification,
            IntPtr done);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void BlockWithNothing(IntPtr block);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void BlockWithOptions(IntPtr block, ulong options);

        /// <summary>
        /// Keeping these delegates in static fields stops the garbage collector from reclaiming
        /// them while native code holds their function pointers.
        /// </summary>
        private static readonly AuthorizationAnswer Answered = Authorized;

        private static readonly ResponseHandler Responded = Response;

        private static readonly PresentHandler Presenting = Present;

        [DllImport(LibSystem, EntryPoint = "dlopen")]
        private static extern IntPtr dlopen(string path, int mode);

        [DllImport(LibSystem, EntryPoint = "dlsym")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport(ObjectiveC, EntryPoint = "objc_getClass")]
        private static extern IntPtr objc_getClass(string name);

        [DllImport(ObjectiveC, EntryPoint = "objc_getProtocol")]
        private static extern IntPtr objc_getProtocol(string name);

        [DllImport(ObjectiveC, EntryPoint = "objc_allocateClassPair")]
        private static extern IntPtr objc_allocateClassPair(IntPtr superclass, string name, IntPtr extraBytes);

        [DllImport(ObjectiveC, EntryPoint = "objc_registerClassPair")]
        private static extern void objc_registerClassPair(IntPtr type);

        [DllImport(ObjectiveC, EntryPoint = "class_addMethod")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool class_addMethod(IntPtr type, IntPtr selector, IntPtr implementation,
            string types);

        [DllImport(ObjectiveC, EntryPoint = "class_addProtocol")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool class_addProtocol(IntPtr type, IntPtr protocol);

        [DllImport(ObjectiveC, EntryPoint = "sel_registerName")]
        private static extern IntPtr sel_registerName(string name);

        /// <summary>
        /// objc_msgSend is declared once per argument shape, because the caller must pass exactly
        /// the types the target selector expects.
        /// </summary>
        [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
        private static extern IntPtr SendForPointer(IntPtr receiver, IntPtr selector);

        [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
        private static extern IntPtr SendForPointerWithOne(IntPtr receiver, IntPtr selector, IntPtr one);

        /// <summary>
        /// The byte array is marshalled as a pointer to its first element, which stands in for a C
        /// string.
        /// </summary>
        [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
        private static extern IntPtr SendForPointerWithBytes(IntPtr receiver, IntPtr selector, byte[] bytes);

        [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
        private static extern IntPtr SendForPointerWithThree(IntPtr receiver, IntPtr selector, IntPtr one,
            IntPtr two, IntPtr three);

        [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
        private static extern void SendWithPointer(IntPtr receiver, IntPtr selector, IntPtr value);

        [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
        private static extern void SendWithTwoPointers(IntPtr receiver, IntPtr selector, IntPtr one, IntPtr two);

        [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
        private static extern void SendWithLongAndPointer(IntPtr receiver, IntPtr selector, ulong value,
            IntPtr pointer);

        /// <param name="clicked">Brings the player's window forward when the notification is clicked, on the
        /// thread that posted it where that one is known.</param>
        public MacMatchToast(Action clicked)
        {
            clickedNow = clicked ?? throw new ArgumentNullException(nameof(clicked));
        }

        public Task AskAsync()
        {
            try
            {
                var current = Center();
                if (current == IntPtr.Zero) return Task.CompletedTask;
                if (asking == null)
                {
                    // Running continuations asynchronously keeps awaiting code from running inline
                    // on the native callback's thread.
                    asking = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Runs with no context capture; the answer arrives later through Authorized.
                    SendWithLongAndPointer(current, Selector("requestAuthorizationWithOptions:completionHandler:"),
                        AlertAndSound, AuthorizationBlock());
                }
                return asking.Task;
            }
            catch (Exception reason)
            {
                // The player declining is an answer, not a failure, and a host refusing the request
                // outright is one more reason for the match to be searched for without being announced.
                Debug.LogWarning("macOS was not asked to allow match offer notifications: " + reason.Message);
                return Task.CompletedTask;
            }
        }

        public void Post(string title, string body)
        {
            // The ?? keeps an earlier context when Post is called from a thread that has none.
            mainThread = SynchronizationContext.Current ?? mainThread;
            var current = Center();
            if (current == IntPtr.Zero) return;
            // alloc followed by init yields an object this code owns, which the release call
            // further down balances.
            var content = SendForPointer(SendForPointer(objc_getClass("UNMutableNotificationContent"),
                Selector("alloc")), Selector("init"));
            if (content == IntPtr.Zero) return;
            SendWithPointer(content, Selector("setTitle:"), Text(title));
            SendWithPointer(content, Selector("setBody:"), Text(body));
            SendWithPointer(content, Selector("setSound:"),
                SendForPointer(objc_getClass("UNNotificationSound"), Selector("defaultSound")));
            // A nil trigger asks for immediate delivery.
            var request = SendForPointerWithThree(objc_getClass("UNNotificationRequest"),
                Selector("requestWithIdentifier:content:trigger:"), Text(Identifier), content, IntPtr.Zero);
            SendForPointer(content, Selector("release"));
            if (request != IntPtr.Zero)
                SendWithTwoPointers(current, Selector("addNotificationRequest:withCompletionHandler:"), request,
                    IntPtr.Zero);
        }

        public void Remove()
        {
            var current = Center();
            if (current == IntPtr.Zero) return;
            // A one-element array, so both removals below affect only this game's notification.
            var identifiers = SendForPointerWithOne(objc_getClass("NSArray"), Selector("arrayWithObject:"),
                Text(Identifier));
            SendWithPointer(current, Selector("removeDeliveredNotificationsWithIdentifiers:"), identifiers);
            SendWithPointer(current, Selector("removePendingNotificationRequestsWithIdentifiers:"), identifiers);
        }

        private static IntPtr Center()
        {
            if (center != IntPtr.Zero) return center;
            // The center refuses to be handed out unloaded. dlopen says nothing against a framework
            // already mapped.
            if (dlopen(Framework, LoadNow) == IntPtr.Zero) return IntPtr.Zero;
            var type = objc_getClass("UNUserNotificationCenter");
            var current = type == IntPtr.Zero
                ? IntPtr.Zero
                : SendForPointer(type, Selector("currentNotificationCenter"));
            if (current == IntPtr.Zero) return IntPtr.Zero;
            // The delegate is attached only when the center is first fetched, because a later
            // Center call returns early.
            var listener = Listener();
            if (listener != IntPtr.Zero) SendWithPointer(current, Selector("setDelegate:"), listener);
            center = current;
            return center;
        }

        private static IntPtr Listener()
        {
            var type = objc_getClass(DelegateClass);
            if (type == IntPtr.Zero)
            {
                // The class must be an NSObject subclass so that alloc and init work on it.
                type = objc_allocateClassPair(objc_getClass("NSObject"), DelegateClass, IntPtr.Zero);
                if (type == IntPtr.Zero) return IntPtr.Zero;
                // The encoding "v@:@@@?" means a void return, then self, the selector, the center,
                // the response or notification, and a block.
                class_addMethod(type,
                    Selector("userNotificationCenter:didReceiveNotificationResponse:withCompletionHandler:"),
                    Marshal.GetFunctionPointerForDelegate(Responded), "v@:@@@?");
                class_addMethod(type,
                    Selector("userNotificationCenter:willPresentNotification:withCompletionHandler:"),
                    Marshal.GetFunctionPointerForDelegate(Presenting), "v@:@@@?");
                var protocol = objc_getProtocol("UNUserNotificationCenterDelegate");
                if (protocol != IntPtr.Zero) class_addProtocol(type, protocol);
                // The class has to be registered after its methods are added and before it is
                // instantiated.
                objc_registerClassPair(type);
            }
            // Each call creates a new delegate instance.
            return SendForPointer(SendForPointer(type, Selector("alloc")), Selector("init"));
        }

        /// <summary>
        /// A global block with no captures, which authorization only invokes once, so none of the
        /// reference counting a stack block would need is worth the trouble.
        /// </summary>
        private static IntPtr AuthorizationBlock()
        {
            if (authorizationBlock != IntPtr.Zero) return authorizationBlock;
            // The descriptor holds three words: a reserved field (0), the block's size (four
            // words, 32 bytes on 64-bit), and this signature.
            var signature = Marshal.StringToHGlobalAnsi("v@?B@");
            var descriptor = Marshal.AllocHGlobal(3 * IntPtr.Size);
            Marshal.WriteInt64(descriptor, 0, 0);
            Marshal.WriteInt64(descriptor, IntPtr.Size, 4 * IntPtr.Size);
            Marshal.WriteIntPtr(descriptor, 2 * IntPtr.Size, signature);
            var block = Marshal.AllocHGlobal(4 * IntPtr.Size);
            // The isa word points at the runtime's class for global blocks.
            Marshal.WriteIntPtr(block, 0, dlsym(Anywhere, "_NSConcreteGlobalBlock"));
            // The flags and the reserved int share the second word.
            Marshal.WriteInt32(block, IntPtr.Size, GlobalBlock | BlockHasSignature);
            Marshal.WriteInt32(block, IntPtr.Size + 4, 0);
            // The invoke pointer lives in the third word, and Invoke and Present read other blocks
            // at that same offset.
            Marshal.WriteIntPtr(block, 2 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(Answered));
            Marshal.WriteIntPtr(block, 3 * IntPtr.Size, descriptor);
            authorizationBlock = block;
            return block;
        }

        [AOT.MonoPInvokeCallback(typeof(AuthorizationAnswer))]
        private static void Authorized(IntPtr block, bool granted, IntPtr error)
        {
            // TrySetResult makes any repeated answer harmless; the error is ignored, and a refusal
            // completes the task with false.
            asking?.TrySetResult(granted);
        }

        [AOT.MonoPInvokeCallback(typeof(ResponseHandler))]
        private static void Response(IntPtr self, IntPtr selector, IntPtr center, IntPtr response, IntPtr done)
        {
            try
            {
                var clicked = clickedNow;
                if (clicked != null)
                {
                    // Without a recorded context, the click runs on whichever thread the framework
                    // used to deliver the response.
                    if (mainThread != null) mainThread.Post(_ => Click(clicked), null);
                    else Click(clicked);
                }
            }
            finally
            {
                // The framework expects its completion handler to be called, so it is invoked in
                // finally even if posting the click throws.
                Invoke(done);
            }
        }

        [AOT.MonoPInvokeCallback(typeof(PresentHandler))]
        private static void Present(IntPtr self, IntPtr selector, IntPtr center, IntPtr notification, IntPtr done)
        {
            if (done != IntPtr.Zero)
                Marshal.GetDelegateForFunctionPointer<BlockWithOptions>(
                    Marshal.ReadIntPtr(done, 2 * IntPtr.Size))(done, PresentAsBanner);
        }

        private static void Click(Action clicked)
        {
            try
            {
                // Exceptions are logged here and never propagate into the native callback.
                clicked();
            }
            catch (Exception reason)
            {
                Debug.LogWarning("the window could not be brought forward from the match offer's notification: " +
                                 reason);
            }
        }

        private static void Invoke(IntPtr block)
        {
            // Calls a block by reading its invoke pointer from the third word and passing the
            // block itself as the first argument.
            if (block != IntPtr.Zero)
                Marshal.GetDelegateForFunctionPointer<BlockWithNothing>(
                    Marshal.ReadIntPtr(block, 2 * IntPtr.Size))(block);
        }

        private static IntPtr Text(string text)
        {
            // stringWithUTF8String: reads up to a NUL byte, so one is appended; a null text
            // becomes an empty string.
            var bytes = Encoding.UTF8.GetBytes((text ?? string.Empty) + "\0");
            return SendForPointerWithBytes(objc_getClass("NSString"), Selector("stringWithUTF8String:"), bytes);
        }

        private static IntPtr Selector(string name)
        {
            // Returns the same selector each time for the same name, so calling it repeatedly only
            // costs a lookup.
            return sel_registerName(name);
        }
    }

}
