/*
 * Wraps a native remote-system object in a disposable managed class and turns its status callbacks
 * into a .NET event. The constructor first builds a status bridge tied to this instance, then
 * builds the native system and hands it that bridge. Dispose tears them down in reverse order.
 * Open sets up the peer with a fixed feature set and starts link establishment in one call.
 * InitPeer, StartLinkEstablishment, StopLinkEstablishment and SendDeregistrationToAll expose those
 * steps one at a time, and Close sends deregistration before stopping. Callbacks reach subscribers
 * through raise_OnStatusChange, which Module1.RaiseStatusChange calls through a handle kept in the
 * bridge.
 */
using System;
using System.Runtime.InteropServices;

namespace LEAdaptor;

public class MRemoteSystem : IDisposable
{
    /// <summary>
    /// Built with malloc in the constructor and passed to every Module1 remote-system call. Dispose
    /// nulls it after destroying and freeing it.
    /// </summary>
    private unsafe NativeRemoteSystem* nativeSystem;

    /// <summary>
    /// Passed to ConstructRemoteSystem, so it is freed only after the native system has been
    /// destroyed.
    /// </summary>
    private unsafe StatusListener* statusBridge;

    /// <summary>
    /// Backing field for OnStatusChange. It is null while there are no subscribers.
    /// </summary>
    private StatusChangeHandler statusChangeHandler;

    /// <summary>
    /// Each allocation follows the same pattern: malloc raw memory, construct in place, and free
    /// the memory in the finally block only if construction threw, which leaves the flag false. If
    /// malloc returns null, construction is skipped and the field stays null without an exception.
    /// </summary>
    public unsafe MRemoteSystem()
    {
        // Module1.RaiseStatusChange later reads the owner's GCHandle from the four bytes at offset
        // 4 of this block.
        StatusBridge* bridgeMemory = (StatusBridge*)Module1.New(8u);
        StatusBridge* bridge = null;
        bool bridgeConstructed = false;
        try
        {
            if (bridgeMemory != null)
            {
                // Passing this lets native status callbacks be routed back to this instance's
                // event.
                bridge = Module1.ConstructStatusBridge(bridgeMemory, this);
            }
            bridgeConstructed = true;
        }
        finally
        {
            if (!bridgeConstructed)
            {
                Module1.Delete(bridgeMemory);
            }
        }
        statusBridge = (StatusListener*)bridge;

        NativeRemoteSystem* systemMemory = (NativeRemoteSystem*)Module1.New(464u);
        NativeRemoteSystem* system = null;
        bool systemConstructed = false;
        try
        {
            if (systemMemory != null)
            {
                // Gets the bridge pointer, which is null if the bridge allocation failed.
                system = Module1.ConstructRemoteSystem(systemMemory, statusBridge);
            }
            systemConstructed = true;
        }
        finally
        {
            if (!systemConstructed)
            {
                Module1.Delete(systemMemory);
            }
        }
        nativeSystem = system;
    }

    /// <summary>
    /// Destroys and frees the native system, then frees the bridge, in the same order as Dispose.
    /// Unlike Dispose, it does not null either field.
    /// </summary>
    private unsafe void ReleaseNative()
    {
        NativeRemoteSystem* ptr = nativeSystem;
        if (ptr != null)
        {
            Module1.DestructRemoteSystem(ptr);
            Module1.Delete(ptr);
        }

        Module1.Delete(statusBridge);
    }

    /// <summary>
    /// Example: a 16-byte key gives authSupport true and a 16-byte native copy, while a null key
    /// sends a null pointer with authSupport false. Every feature flag is false, stateStatus is 1
    /// and the other three configuration bytes are 0. The init result is returned as is when it is
    /// nonzero.
    /// </summary>
    public unsafe int Open(byte localType, uint localID, ushort localPort, uint remoteIPAddress, ushort remotePort, ushort systemType, byte[] authKey)
    {
        bool authSupport = default;
        checked
        {
            byte* key = default;
            int result = default;
            if (authKey != null)
            {
                authSupport = true;
                // The key is copied into native memory for the duration of the call and freed
                // right afterwards, whatever the result. An empty array still counts as a key,
                // because authSupport is set.
                key = (byte*)Module1.NewArray((uint)authKey.Length);
                int i = 0;
                if (0 < authKey.Length)
                {
                    do
                    {
                        key[i] = authKey[i];
                        i++;
                    }
                    while (i < authKey.Length);
                }
            }
            result = Module1.RemoteSystemInitPeer(nativeSystem, localType, localID, localPort, remoteIPAddress, remotePort, systemType, authSupport, key, altUDPTransport: false, voiceSupport: false, dataSupport: false, slaveSupport: false, masterSupport: false, consoleAppSupport: false, monitorSupport: false, csbkSupport: false, remoteProgramSupport: false, 1, 0, 0, 0);
            // authSupport is true exactly when authKey was non-null, so this frees only a copy
            // that was actually made.
            if (authSupport)
            {
                Module1.DeleteArray(key);
            }
            if (result != 0)
            {
                return result;
            }
            // Reached only when init returned 0, so the result here is the start call's own code.
            return Module1.RemoteSystemStartLinkEstablishment(nativeSystem);
        }
    }

    /// <summary>
    /// The deregistration result is discarded; only the stop result reaches the caller.
    /// </summary>
    public unsafe int Close()
    {
        Module1.RemoteSystemSendDeregistrationToAll(nativeSystem);
        return Module1.RemoteSystemStopLinkEstablishment(nativeSystem);
    }

    /// <summary>
    /// authSupport and authKey are independent here. The key pointer is null whenever authKey is
    /// null, whatever authSupport says.
    /// </summary>
    public unsafe int InitPeer(byte localType, uint localID, ushort localPort, uint remoteIPAddress, ushort remotePort, ushort systemID, [MarshalAs(UnmanagedType.U1)] bool authSupport, byte[] authKey, [MarshalAs(UnmanagedType.U1)] bool altUDPTransport, [MarshalAs(UnmanagedType.U1)] bool voiceSupport, [MarshalAs(UnmanagedType.U1)] bool dataSupport, [MarshalAs(UnmanagedType.U1)] bool slaveSupport, [MarshalAs(UnmanagedType.U1)] bool masterSupport, [MarshalAs(UnmanagedType.U1)] bool consoleAppSupport, [MarshalAs(UnmanagedType.U1)] bool monitorSupport, [MarshalAs(UnmanagedType.U1)] bool csbkSupport, [MarshalAs(UnmanagedType.U1)] bool remoteProgramSupport, byte stateStatus, byte signalingMode, byte slot1Config, byte slot2Config)
    {
        checked
        {
            byte* key = default;
            if (authKey != null)
            {
                key = (byte*)Module1.NewArray((uint)authKey.Length);
                int i = 0;
                if (0 < authKey.Length)
                {
                    do
                    {
                        key[i] = authKey[i];
                        i++;
                    }
                    while (i < authKey.Length);
                }
            }
            int result = Module1.RemoteSystemInitPeer(nativeSystem, localType, localID, localPort, remoteIPAddress, remotePort, systemID, authSupport, key, altUDPTransport, voiceSupport, dataSupport, slaveSupport, masterSupport, consoleAppSupport, monitorSupport, csbkSupport, remoteProgramSupport, stateStatus, signalingMode, slot1Config, slot2Config);
            // The native copy is freed based on authKey alone, matching the allocation above.
            if (authKey != null)
            {
                Module1.DeleteArray(key);
            }
            return result;
        }
    }

    public unsafe int StartLinkEstablishment()
    {
        return Module1.RemoteSystemStartLinkEstablishment(nativeSystem);
    }

    public unsafe int StopLinkEstablishment()
    {
        return Module1.RemoteSystemStopLinkEstablishment(nativeSystem);
    }

    public unsafe int SendDeregistrationToAll()
    {
        return Module1.RemoteSystemSendDeregistrationToAll(nativeSystem);
    }

    /// <summary>
    /// Delegate.Combine with a null field yields just the new handler. Removing the last handler
    /// returns the field to null, which raise_OnStatusChange checks.
    /// </summary>
    public event StatusChangeHandler OnStatusChange
    {
        add
        {
            statusChangeHandler = (StatusChangeHandler)Delegate.Combine(statusChangeHandler, value);
        }
        remove
        {
            statusChangeHandler = (StatusChangeHandler)Delegate.Remove(statusChangeHandler, value);
        }
    }

    /// <summary>
    /// Public so the native callback path in Module1 can reach it. With no subscribers it does
    /// nothing.
    /// </summary>
    public void raise_OnStatusChange(uint eventType, uint eventID, uint peerID)
    {
        statusChangeHandler?.Invoke(eventType, eventID, peerID);
    }

    /// <summary>
    /// Does nothing when disposing is false, so native memory is released only through Dispose().
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        unsafe
        {
            if (disposing)
            {
                NativeRemoteSystem* ptr = nativeSystem;
                if (ptr != null)
                {
                    Module1.DestructRemoteSystem(ptr);
                    Module1.Delete(ptr);
                    nativeSystem = null;
                }
                // Nulled so that a second Dispose finds nothing left to free.
                Module1.Delete(statusBridge);
                statusBridge = null;
            }
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        // Native memory has already been released by this point.
        GC.SuppressFinalize(this);
    }
}
