using System.Runtime.InteropServices;

// The module's native blocks. Only their sizes matter here: the managed code allocates them, hands
// them on as pointers and reads its own 4-byte fields at fixed offsets.

// The status bridge: offset 4 holds a GCHandle to the owning MRemoteSystem.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct e3
{
}

// The listener that the remote system is handed: the same bridge.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct e5
{
}

// The remote system's block.
[StructLayout(LayoutKind.Sequential, Size = 464)]
internal struct el
{
}

// A GCHandle to an MRemoteSystem, kept as a 4-byte int.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct en
{
}

// A GCHandle to a string, kept as a 4-byte int.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct dd
{
}

// An IPv4 address.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct e
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct @do
{
}

namespace bb
{
    internal struct i
    {
        // The progress of an initialization stage.
        internal enum a
        {
            NotStarted
        }
    }

    // The language-support block: its first 4 bytes are a dd, the string root.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct m
    {
    }

    // A GCHandle to a boxed value, kept as a 4-byte int.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct j
    {
    }

    // A type of this module, for its module handle.
    internal struct e
    {
    }
}
