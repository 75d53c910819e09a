/*
 * Declares the interop surface and the load and unload bookkeeping for the C++ module behind
 * MRemoteSystem. Allocation maps to libc malloc and free, byte-order and address helpers map to
 * htonl, htons and inet_ntoa, and the remote-system operations are declared as native entry
 * points. Initialize counts the domain, runs the initialization stages and, on failure, undoes the
 * count through Cleanup and throws a load exception. That exception carries the failing stage's
 * message, held in a GCHandle-based string root. DomainUnload and Cleanup decrement the same
 * count, and only the call that brings it to zero tears down process-wide state. RaiseStatusChange
 * forwards native status callbacks to MRemoteSystem's event.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using CrtImplementationDetails;

internal partial class Module1
{
    /// <summary>
    /// DomainUnload acts only when domainInitialized is nonzero, and sets domainUninitialized to 1
    /// so its work runs once.
    /// </summary>
    [FixedAddressValueType()]
    static int domainUninitialized;
    /// <summary>
    /// Each progress field is set back to 0 by its matching Reset method below.
    /// </summary>
    [FixedAddressValueType()]
    static Progress.State vtablesProgress;
    [FixedAddressValueType()]
    static bool isDefaultDomain;
    [FixedAddressValueType()]
    static Progress.State nativeProgress;
    [FixedAddressValueType()]
    static int domainInitialized;
    [FixedAddressValueType()]
    static Progress.State perProcessProgress;
    [FixedAddressValueType()]
    static Progress.State perAppDomainProgress;
    [FixedAddressValueType()]
    static uint appDomainExitListSize;
    /// <summary>
    /// Read through GetValueRoot, which yields null while the root's handle slot is zero.
    /// </summary>
    [FixedAddressValueType()]
    static ValueRoot currentDomainRoot;
    /// <summary>
    /// Set by InitializeAppDomainExitList with End equal to Begin, meaning the list is empty.
    /// </summary>
    [FixedAddressValueType()]
    static unsafe delegate*<void>* appDomainExitListBegin;
    [FixedAddressValueType()]
    static unsafe delegate*<void>* appDomainExitListEnd;

    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)] public static extern unsafe void* GetNativeContext();
    /// <summary>
    /// libc exit: ends the process, so it does not return.
    /// </summary>
    [DllImport("libc", EntryPoint = "exit", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern void NativeExit(int code);
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)] public static extern void NativeStartup();
    /// <summary>
    /// inet_ntoa returns a pointer into a static buffer that the next call overwrites, so the text
    /// must be copied before calling again.
    /// </summary>
    [DllImport("libc", EntryPoint = "inet_ntoa", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe sbyte* GetNativeString(in_addr value);
    /// <summary>
    /// Both overloads are named ConvertByteOrder, and the argument type chooses htonl for uint or
    /// htons for ushort. On a little-endian host 0x0A000001 becomes 0x0100000A; on a big-endian
    /// host the value is unchanged.
    /// </summary>
    [DllImport("libc", EntryPoint = "htonl", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern uint ConvertByteOrder(uint value);
    [DllImport("libc", EntryPoint = "htons", CallingConvention = CallingConvention.StdCall, SetLastError = true), SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern ushort ConvertByteOrder(ushort value);
    /// <summary>
    /// libc free. Passing null is a no-op, so Dispose can pass a bridge pointer that was never
    /// allocated.
    /// </summary>
    [DllImport("libc", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe void Delete(void* memory);
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern void NativeExitCleanup();
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern void Sleep(uint milliseconds);
    /// <summary>
    /// libc malloc, which returns null when it fails. MRemoteSystem's constructor checks for that
    /// before constructing.
    /// </summary>
    [DllImport("libc", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe void* New(uint size);
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern void ThrowModuleLoadException(string message, Exception innerException);
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern void ThrowModuleLoadException(string message);
    /// <summary>
    /// NativeTerminate and NativeAbort both bind to libc abort.
    /// </summary>
    [DllImport("libc", EntryPoint = "abort", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern void NativeTerminate();
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern void ThrowNestedModuleLoadException(Exception originalException, Exception nestedException);
    /// <summary>
    /// Also libc malloc, used for the key copies and released with DeleteArray (free).
    /// </summary>
    [DllImport("libc", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)] public static extern unsafe void* NewArray(uint size);
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern void RegisterModuleUninitializer(EventHandler handler);
    [DllImport("libc", EntryPoint = "abort", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern void NativeAbort();
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe int QueryNativeObject(NativeObject* value);
    [DllImport("libc", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.Unmanaged)] public static extern unsafe void DeleteArray(void* memory);
    /// <summary>
    /// Constructs in place in memory the caller has already allocated, and returns the pointer the
    /// caller stores.
    /// </summary>
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)] public static unsafe partial NativeRemoteSystem* ConstructRemoteSystem(NativeRemoteSystem* system, StatusListener* statusBridge);
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)] public static unsafe partial void DestructRemoteSystem(NativeRemoteSystem* system);
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)] public static unsafe partial int RemoteSystemInitPeer(NativeRemoteSystem* system, byte localType, uint localID, ushort localPort, uint remoteIPAddress, ushort remotePort, ushort systemID, [MarshalAs(UnmanagedType.U1)] bool authSupport, byte* authKey, [MarshalAs(UnmanagedType.U1)] bool altUDPTransport, [MarshalAs(UnmanagedType.U1)] bool voiceSupport, [MarshalAs(UnmanagedType.U1)] bool dataSupport, [MarshalAs(UnmanagedType.U1)] bool slaveSupport, [MarshalAs(UnmanagedType.U1)] bool masterSupport, [MarshalAs(UnmanagedType.U1)] bool consoleAppSupport, [MarshalAs(UnmanagedType.U1)] bool monitorSupport, [MarshalAs(UnmanagedType.U1)] bool csbkSupport, [MarshalAs(UnmanagedType.U1)] bool remoteProgramSupport, byte stateStatus, byte signalingMode, byte slot1Config, byte slot2Config);
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)] public static unsafe partial int RemoteSystemStartLinkEstablishment(NativeRemoteSystem* system);
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)] public static unsafe partial int RemoteSystemStopLinkEstablishment(NativeRemoteSystem* system);
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)] public static unsafe partial int RemoteSystemSendDeregistrationToAll(NativeRemoteSystem* system);
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)] public static extern unsafe byte* RemoteSystemGetData(NativeRemoteSystem* system, uint* length, bool* flag);
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)] public static extern unsafe void RemoteSystemGetPeerInfo(NativeRemoteSystem* system, uint* first, uint* second, ushort* port, uint* fourth);
    [SuppressUnmanagedCodeSecurity()]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)] public static extern unsafe int RemoteSystemQueryPeer(NativeRemoteSystem* system, uint first, uint second, ushort port, byte kind, ushort* result);

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSafeForManagedCode()
    {
        // True when nativeDllMainReason is all ones, when nativeVcclritReason is anything other than all ones, or when nativeDllMainReason is any
        // value other than 0 or 1.
        return nativeDllMainReason == uint.MaxValue || nativeVcclritReason != uint.MaxValue || (nativeDllMainReason != 1u && nativeDllMainReason != 0u);
    }
    /// <summary>
    /// Ignores its argument and returns 0. Its void* to int shape matches
    /// UninitializeDefaultDomain(void*).
    /// </summary>
    internal static unsafe int DoNothing(void* unused)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // Both branches require their "done" flag to be unset, so a finished step is never
        // repeated; the second branch also requires nativeStartupState to be zero.
        return HasPerProcessInitializers() && !initializedPerProcess || HasNativeInitializers() && !initializedNative && nativeStartupState == 0;
    }
    /// <summary>
    /// Each Reset method returns one field to zero and does nothing else.
    /// </summary>
    internal static void ResetDomainInitialized()
    {
        domainInitialized = 0;
    }
    internal static void ResetDomainUninitialized()
    {
        domainUninitialized = 0;
    }
    internal static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }
    internal static void ResetPerProcessProgress()
    {
        perProcessProgress = 0;
    }
    internal static void ResetNativeProgress()
    {
        nativeProgress = 0;
    }
    internal static void ResetPerAppDomainProgress()
    {
        perAppDomainProgress = 0;
    }
    internal static void ResetVtablesProgress()
    {
        vtablesProgress = 0;
    }
    internal static unsafe void InitializeDefaultAppDomain(LanguageSupport* languageSupport)
    {
        // The message is stored before the call so that, if InitializeDefaultDomain throws, Initialize can pass this
        // text to ThrowModuleLoadException.
        AssignStringRoot((StringRoot*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomain();
    }
    /// <summary>
    /// The message is stored before registration so that a failure here reports this text.
    /// </summary>
    [DebuggerStepThrough()]
    internal static unsafe void InitializeUninitializer(LanguageSupport* languageSupport)
    {
        AssignStringRoot((StringRoot*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(new EventHandler(DomainUnload));
    }
    /// <summary>
    /// Runs only the app-domain exit list and leaves every flag unchanged.
    /// </summary>
    internal static void UninitializeAppDomain()
    {
        RunAppDomainExitList();
    }
    internal static unsafe int UninitializeDefaultDomain(void* unused)
    {
        // RunProcessExitList runs before any flag is cleared; NativeExitCleanup runs only when initializedNativeFromCctor is set, and initializedNativeFromCctor
        // and nativeStartupState are reset together so a second call skips it.
        RunProcessExitList();
        initializedPerProcess = false;
        if (initializedNativeFromCctor)
        {
            NativeExitCleanup();
            nativeStartupState = 0;
            initializedNativeFromCctor = false;
        }
        // Both done flags are now cleared, so NeedsInitialization reports true again for any step
        // that has initializers.
        initializedNative = false;
        return 0;
    }
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod()]
    internal static void DomainUnload(object sender, EventArgs e)
    {
        // Interlocked.Exchange returns the old value, so among several unload calls only the first
        // sees 0 and goes on.
        if (domainInitialized != 0 && Interlocked.Exchange(ref domainUninitialized, 1) == 0)
        {
            // The decrement result is read before RunAppDomainExitList runs, but UninitializeDefaultDomain runs only after RunAppDomainExitList, and only for
            // the caller that brought domainCount to zero. Example: with two domains counted, domainCount goes 2 to
            // 1 here and UninitializeDefaultDomain is skipped.
            bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
            RunAppDomainExitList();
            if (lastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
    }
    /// <summary>
    /// Undoes the count taken in Initialize. Example: if the only domain fails to load, domainCount
    /// goes from 1 to 0 and process-wide state is torn down as well. A failure during teardown is
    /// reported together with the original exception.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough()]
    internal unsafe static void Cleanup(LanguageSupport* languageSupport, Exception ex)
    {
        try
        {
            bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
            UninitializeAppDomain();
            if (lastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (Exception nestedException)
        {
            ThrowNestedModuleLoadException(ex, nestedException);
        }
        catch
        {
            ThrowNestedModuleLoadException(ex, null);
        }
    }
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough()]
    internal unsafe static void Initialize(LanguageSupport* languageSupport)
    {
        bool domainCounted = false;
        // The increment and domainCounted are set in a finally block so that both happen or neither
        // does, even if the thread is aborted. Cleanup then runs only when domainCount was actually raised.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            AssignStringRoot((StringRoot*)languageSupport, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref domainCount);
                domainCounted = true;
            }
            // If InitializeStages throws, the message thrown is the string root's latest text, which tells which
            // stage failed.
            InitializeStages(languageSupport);
        }
        catch (Exception ex)
        {
            if (domainCounted)
            {
                Cleanup(languageSupport, ex);
            }
            ThrowModuleLoadException(GetStringRoot((StringRoot*)languageSupport), ex);
        }
        catch
        {
            // Handles thrown objects that do not derive from Exception; cleanup runs the same way,
            // with no inner exception.
            if (domainCounted)
            {
                Cleanup(languageSupport, null);
            }
            ThrowModuleLoadException(GetStringRoot((StringRoot*)languageSupport), null);
        }
    }
    /// <summary>
    /// LanguageSupport is used through its leading StringRoot, so construction and destruction only
    /// manage that root.
    /// </summary>
    internal unsafe static LanguageSupport* ConstructLanguageSupport(LanguageSupport* languageSupport)
    {
        ConstructStringRoot((StringRoot*)languageSupport);
        return languageSupport;
    }
    internal unsafe static void DestructLanguageSupport(LanguageSupport* languageSupport)
    {
        DestructStringRoot((StringRoot*)languageSupport);
    }
    /// <summary>
    /// Allocates a normal GCHandle with no target and keeps its value as a 32-bit int in the root's
    /// first four bytes. The other StringRoot helpers rebuild the handle from those bytes.
    /// </summary>
    [DebuggerStepThrough()]
    internal static unsafe StringRoot* ConstructStringRoot(StringRoot* root)
    {
        *(int*)root = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
        return root;
    }
    /// <summary>
    /// Frees the handle and zeroes the slot, so the root must be constructed again before it is
    /// used.
    /// </summary>
    [DebuggerStepThrough()]
    internal static unsafe void DestructStringRoot(StringRoot* root)
    {
        ((GCHandle)new IntPtr(*(int*)root)).Free();
        *(int*)root = 0;
    }
    /// <summary>
    /// Replaces the target in place, so each stage message overwrites the last one without
    /// allocating a new handle.
    /// </summary>
    [DebuggerStepThrough()]
    internal static unsafe StringRoot* AssignStringRoot(StringRoot* root, string @string)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
        handle.Target = @string;
        return root;
    }
    /// <summary>
    /// Returns the most recently assigned message, or null if nothing has been assigned since
    /// construction.
    /// </summary>
    internal static unsafe string GetStringRoot(StringRoot* root)
    {
        return (string)((GCHandle)new IntPtr(*(int*)root)).Target;
    }
    /// <summary>
    /// ExitCallback then runs when RunProcessExitList runs in UninitializeDefaultDomain.
    /// </summary>
    internal unsafe static void RegisterExitCallback()
    {
        AppendToProcessExitList((delegate*<void>)(&ExitCallback));
    }
    /// <summary>
    /// Initializes only when the first check finds no lock, then checks again. It returns false
    /// only if initialization did not take.
    /// </summary>
    [DebuggerStepThrough()]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnsureGlobalLock()
    {
        if (!IsGlobalLockInitialized())
        {
            InitializeGlobalLock();
        }
        return IsGlobalLockInitialized();
    }
    /// <summary>
    /// The list starts empty, with End equal to Begin and a recorded capacity of 32 entries in a
    /// 128-byte block. If the lock cannot be set up, it returns 0 and allocates nothing.
    /// </summary>
    [DebuggerStepThrough()]
    internal static unsafe int InitializeProcessExitList()
    {
        int result = 0;
        if (EnsureGlobalLock())
        {
            processExitListBegin = (delegate*<void>*)Marshal.AllocHGlobal(128).ToPointer();
            processExitListEnd = processExitListBegin;
            processExitListSize = 32u;
            result = 1;
        }
        return result;
    }
    /// <summary>
    /// Unlike InitializeProcessExitList, it returns 1 whether or not the lock was set up. When it
    /// was not, the list fields keep their previous values.
    /// </summary>
    [DebuggerStepThrough()]
    internal static unsafe int InitializeAppDomainExitList()
    {
        if (EnsureGlobalLock())
        {
            appDomainExitListBegin = (delegate*<void>*)Marshal.AllocHGlobal(128).ToPointer();
            appDomainExitListEnd = appDomainExitListBegin;
            appDomainExitListSize = 32u;
        }
        return 1;
    }
    /// <summary>
    /// A zero slot returns null instead of rebuilding a handle. Otherwise it returns the boxed
    /// value the handle targets.
    /// </summary>
    [DebuggerStepThrough()]
    internal static unsafe ValueType GetValueRoot(ValueRoot* root)
    {
        uint handle = (uint)(*(int*)root);
        if (handle != 0)
        {
            return (ValueType)((GCHandle)new IntPtr(handle)).Target;
        }
        return null;
    }
    /// <summary>
    /// The handle of the module that defines ThisModule, which ResolveEntryPoint uses.
    /// </summary>
    [DebuggerStepThrough()]
    internal static ModuleHandle GetCurrentModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }
    /// <summary>
    /// Treats the pointer value as a method token: it casts the value to int, resolves the token in
    /// this module and returns that method's actual function pointer.
    /// </summary>
    [DebuggerStepThrough()]
    internal static unsafe delegate*<void*> ResolveEntryPoint(delegate*<void*> method)
    {
        return (delegate*<void*>)GetCurrentModuleHandle().ResolveMethodHandle((int)(void*)method).GetFunctionPointer().ToPointer();
    }
    /// <summary>
    /// The bridge holds a GCHandle to its owning MRemoteSystem as a 32-bit value at byte offset 4.
    /// Handlers run synchronously on whichever thread makes this call.
    /// </summary>
    internal static unsafe void RaiseStatusChange(StatusBridge* bridge, uint eventType, uint eventID, uint peerID)
    {
        GCHandle owner = (GCHandle)new IntPtr(*(int*)((byte*)bridge + 4));
        ((LEAdaptor.MRemoteSystem)owner.Target).raise_OnStatusChange(eventType, eventID, peerID);
    }
    /// <summary>
    /// Frees the handle held in the root's first four bytes, then zeroes the slot.
    /// </summary>
    [DebuggerStepThrough()]
    internal static unsafe void DestructRemoteSystemRoot(RemoteSystemRoot* root)
    {
        ((GCHandle)new IntPtr(*(int*)root)).Free();
        *(int*)root = 0;
    }
}
