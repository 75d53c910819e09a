using System;
using System.Threading;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

// The members of the module's runtime plumbing that Module1.cs reads. This build has no native
// or per-process initializers, so the plumbing only keeps its exit lists and its flags.
internal partial class Module1
{
    // All ones until the native startup sets them, which IsSafeForManagedCode reads as safe.
    static uint a5 = uint.MaxValue;
    static uint az = uint.MaxValue;
    // Native startup state: 0 = not started.
    static int a2;
    static bool bv;
    static bool bx;
    static bool cd;
    // The number of initialized domains.
    static int bz;
    // The process exit list: begin, end and capacity.
    static unsafe delegate*<void>* aj;
    static unsafe delegate*<void>* ai;
    static uint ah;
    static object globalLock;

    // Whether per-process initializers exist.
    static bool ad()
    {
        return false;
    }

    // Whether native initializers exist.
    static bool ac()
    {
        return false;
    }

    static bool p()
    {
        return globalLock != null;
    }

    static void q()
    {
        Interlocked.CompareExchange(ref globalLock, new object(), null);
    }

    // Appends to the process exit list, which is made on first use.
    static unsafe void a(delegate*<void> function)
    {
        if (aj == null)
        {
            InitializeProcessExitList();
        }
        lock (globalLock)
        {
            *ai = function;
            ai++;
        }
    }

    static unsafe void j()
    {
        RunExitList(ref aj, ref ai);
    }

    static unsafe void g()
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

    static unsafe void r()
    {
        UninitializeDefaultDomain(null);
    }

    static void aa()
    {
        InitializeProcessExitList();
    }

    // The exit callback that RegisterExitCallback registers.
    static void n()
    {
        g();
    }

    // The stages of Initialize; each stage stores its own failure message first.
    static unsafe void d(LanguageSupport* This)
    {
        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        if (isDefaultDomain)
        {
            InitializeDefaultAppDomain(This);
        }
        InitializeAppDomainExitList();
        InitializeUninitializer(This);
        domainInitialized = 1;
    }

    // Builds the status bridge for owner: RaiseStatusChange reads the owner back from the GCHandle
    // that is kept as a 4-byte int at offset 4.
    internal static unsafe StatusBridge* a(StatusBridge* bridge, LEAdaptor.MRemoteSystem owner)
    {
        *(int*)((byte*)bridge + 4) = ((IntPtr)GCHandle.Alloc(owner)).ToInt32();
        return bridge;
    }
}
