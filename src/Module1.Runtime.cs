using System;
using System.Threading;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

// The members of the module's runtime plumbing that Module1.cs reads. This build has no native
// or per-process initializers, so the plumbing only keeps its exit lists and its flags.
internal partial class Module1
{
    // All ones until the native startup sets them, which IsSafeForManagedCode reads as safe.
    static uint nativeDllMainReason = uint.MaxValue;
    static uint nativeVcclritReason = uint.MaxValue;
    // Native startup state: 0 = not started.
    static int nativeStartupState;
    static bool initializedPerProcess;
    static bool initializedNative;
    static bool initializedNativeFromCctor;
    // The number of initialized domains.
    static int domainCount;
    // The process exit list: begin, end and capacity.
    static unsafe delegate*<void>* processExitListBegin;
    static unsafe delegate*<void>* processExitListEnd;
    static uint processExitListSize;
    static object globalLock;

    // Whether per-process initializers exist.
    static bool HasPerProcessInitializers()
    {
        return false;
    }

    // Whether native initializers exist.
    static bool HasNativeInitializers()
    {
        return false;
    }

    static bool IsGlobalLockInitialized()
    {
        return globalLock != null;
    }

    static void InitializeGlobalLock()
    {
        Interlocked.CompareExchange(ref globalLock, new object(), null);
    }

    // Appends to the process exit list, which is made on first use.
    static unsafe void AppendToProcessExitList(delegate*<void> function)
    {
        if (processExitListBegin == null)
        {
            InitializeProcessExitList();
        }
        lock (globalLock)
        {
            *processExitListEnd = function;
            processExitListEnd++;
        }
    }

    static unsafe void RunProcessExitList()
    {
        RunExitList(ref processExitListBegin, ref processExitListEnd);
    }

    static unsafe void RunAppDomainExitList()
    {
        RunExitList(ref appDomainExitListBegin, ref appDomainExitListEnd);
    }

    // Runs a list's entries, last registered first, then frees it.
    static unsafe void RunExitList(ref delegate*<void>* begin, ref delegate*<void>* end)
    {
        if (begin == null)
        {
            return;
        }
        while (end > begin)
        {
            end--;
            (*end)();
        }
        Marshal.FreeHGlobal((IntPtr)begin);
        begin = null;
        end = null;
    }

    static unsafe void UninitializeDefaultDomain()
    {
        UninitializeDefaultDomain(null);
    }

    static void InitializeDefaultDomain()
    {
        InitializeProcessExitList();
    }

    // The exit callback that RegisterExitCallback registers.
    static void ExitCallback()
    {
        RunAppDomainExitList();
    }

    // The stages of Initialize; each stage stores its own failure message first.
    static unsafe void InitializeStages(LanguageSupport* languageSupport)
    {
        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        if (isDefaultDomain)
        {
            InitializeDefaultAppDomain(languageSupport);
        }
        InitializeAppDomainExitList();
        InitializeUninitializer(languageSupport);
        domainInitialized = 1;
    }

    // Builds the status bridge for owner: RaiseStatusChange reads the owner back from the GCHandle
    // that is kept as a 4-byte int at offset 4.
    internal static unsafe StatusBridge* ConstructStatusBridge(StatusBridge* bridge, LEAdaptor.MRemoteSystem owner)
    {
        *(int*)((byte*)bridge + 4) = ((IntPtr)GCHandle.Alloc(owner)).ToInt32();
        return bridge;
    }
}
