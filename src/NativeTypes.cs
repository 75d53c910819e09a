using System.Runtime.InteropServices;

// The module's native blocks. Only their sizes matter here: the managed code allocates them, hands
// them on as pointers and reads its own 4-byte fields at fixed offsets.

// The status bridge: offset 4 holds a GCHandle to the owning MRemoteSystem.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct StatusBridge
{
}

// The listener that the remote system is handed: the same bridge.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct StatusListener
{
}

// The remote system's block.
[StructLayout(LayoutKind.Sequential, Size = 464)]
internal struct NativeRemoteSystem
{
}

// A GCHandle to an MRemoteSystem, kept as a 4-byte int.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct RemoteSystemRoot
{
}

// A GCHandle to a string, kept as a 4-byte int.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct StringRoot
{
}

// An IPv4 address, as inet_ntoa takes it.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct in_addr
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NativeObject
{
}

namespace CrtImplementationDetails
{
    internal struct Progress
    {
        // The progress of an initialization stage.
        internal enum State
        {
            NotStarted
        }
    }

    // The language-support block: its first 4 bytes are a StringRoot.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct LanguageSupport
    {
    }

    // A GCHandle to a boxed value, kept as a 4-byte int.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct ValueRoot
    {
    }

    // A type of this module, for its module handle.
    internal struct ThisModule
    {
    }
}
