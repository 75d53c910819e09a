/*
 * Drives MRemoteSystem end to end against a Repeater on loopback, checking status events, the
 * repeater's log and the error codes. Each test instance gets a fresh MRemoteSystem whose handler
 * pushes every status change into a blocking queue. NextStatus waits on that queue, so tests wait
 * for events rather than sleeping a fixed time. OpenRegistered is the usual start: repeater first,
 * then Open, then the Registered event. Dispose ends the system before the repeater; the test that
 * disposes the system itself sets the field to null.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LEAdaptor;
using Xunit;

// MRemoteSystem as a caller uses it, with the repeater stand-in as the peer on 127.0.0.1.
public sealed class LinkTests : IDisposable
{
    const uint Loopback = 0x7F000001;
    const uint LocalID = 7;
    const uint RepeaterID = 42;
    /// <summary>
    /// Exactly LinkWire.KeyLength bytes, 1 to 20; reversed, it gives the other key in the wrong-key
    /// test.
    /// </summary>
    static readonly byte[] Key = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
    /// <summary>
    /// Same order as the handler adds them (eventType, eventID, peerID); the peerID is the
    /// repeater's, taken from its answer.
    /// </summary>
    static readonly (uint, uint, uint) Registered = (RemoteSystem.EventTypePeer, RemoteSystem.EventPeerRegistered, RepeaterID);
    static readonly (uint, uint, uint) Deregistered = (RemoteSystem.EventTypePeer, RemoteSystem.EventPeerDeregistered, RepeaterID);
    // Every test gets a port of its own and the one above it for its repeater.
    static int nextPort = 41000;

    /// <summary>
    /// Interlocked.Add returns the new value, so the first instance uses 41002 and its repeater
    /// 41003, the next 41004 and 41005.
    /// </summary>
    readonly ushort localPort = (ushort)Interlocked.Add(ref nextPort, 2);
    readonly StringWriter repeaterLog = new StringWriter();
    readonly BlockingCollection<(uint, uint, uint)> statuses = new BlockingCollection<(uint, uint, uint)>();
    MRemoteSystem system = new MRemoteSystem();
    Repeater repeater;

    public LinkTests()
    {
        system.OnStatusChange += (eventType, eventID, peerID) => statuses.Add((eventType, eventID, peerID));
    }

    ushort RepeaterPort => (ushort)(localPort + 1);

    void StartRepeater(byte[] key)
    {
        // The repeater writes to the log from its own thread.
        repeater = new Repeater(RepeaterPort, RepeaterID, key, TextWriter.Synchronized(repeaterLog));
    }

    int Open(byte[] key)
    {
        // In the log this shows as localType 1 and systemID 3.
        return system.Open(1, LocalID, localPort, Loopback, RepeaterPort, 3, key);
    }

    // Opens the link to a repeater with the same key, and waits for its answer.
    void OpenRegistered(byte[] key)
    {
        StartRepeater(key);
        Assert.Equal(0, Open(key));
        Assert.Equal(Registered, NextStatus());
    }

    (uint, uint, uint) NextStatus()
    {
        // TryTake gives up after five seconds, so a missing event fails the test instead of
        // hanging it.
        Assert.True(statuses.TryTake(out (uint, uint, uint) status, 5000), "no status change came");
        return status;
    }

    static void AssertPortFree(ushort port)
    {
        // Binding exclusively makes the bind throw while the link still holds the port, as
        // StartLinkEstablishment's own bind would.
        using (UdpClient probe = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = true })
        {
            probe.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        }
    }

    public void Dispose()
    {
        system?.Dispose();
        repeater?.Dispose();
    }

    [Fact]
    public void Open_IsAnsweredWithTheRepeatersID()
    {
        OpenRegistered(null);
        Assert.Contains("registration request from peer 7: localType 1, systemID 3, flags 0x000, stateStatus 1, signalingMode 0, slot1Config 0, slot2Config 0", repeaterLog.ToString());
    }

    [Fact]
    public void InitPeer_WithKeyAndEveryOption_ThenStart_IsAnswered()
    {
        StartRepeater(Key);
        // The nine flags set bits 0, 2, 7 and 8: 1 + 4 + 128 + 256 = 389, which is 0x185 in the
        // log below.
        Assert.Equal(0, system.InitPeer(5, LocalID, localPort, Loopback, RepeaterPort, 9, true, Key, true, false, true, false, false, false, false, true, true, 2, 3, 4, 5));
        Assert.Equal(0, system.StartLinkEstablishment());
        Assert.Equal(Registered, NextStatus());
        Assert.Contains("localType 5, systemID 9, flags 0x185, stateStatus 2, signalingMode 3, slot1Config 4, slot2Config 5", repeaterLog.ToString());
    }

    [Fact]
    public void SendDeregistrationToAll_IsAnswered_AndTheSystemStaysDeregistered()
    {
        OpenRegistered(Key);
        Assert.Equal(0, system.SendDeregistrationToAll());
        Assert.Equal(Deregistered, NextStatus());
        Assert.Contains("deregistration request from peer 7", repeaterLog.ToString());
        // Registration requests go out once a second; none may follow a deregistration.
        Assert.False(statuses.TryTake(out _, 1500));
    }

    [Fact]
    public void StopLinkEstablishment_FreesThePort_AndStartRegistersAgain()
    {
        OpenRegistered(null);
        Assert.Equal(0, system.StopLinkEstablishment());
        // StopLinkEstablishment closes the socket and joins the link's thread before it returns.
        AssertPortFree(localPort);
        // Stop cleared the peers, and Start resets deregistered, so the new thread sends a
        // registration request again.
        Assert.Equal(0, system.StartLinkEstablishment());
        Assert.Equal(Registered, NextStatus());
    }

    [Fact]
    public void Close_DeregistersAndFreesThePort()
    {
        OpenRegistered(null);
        Assert.Equal(0, system.Close());
        Assert.Equal(Deregistered, NextStatus());
        AssertPortFree(localPort);
    }

    [Fact]
    public void RemovedHandler_IsNotCalled()
    {
        int calls = 0;
        StatusChangeHandler removed = (eventType, eventID, peerID) => calls++;
        system.OnStatusChange += removed;
        system.OnStatusChange -= removed;
        OpenRegistered(null);
        // Stopping waits for the link's thread, so every handler that was to run has run.
        Assert.Equal(0, system.StopLinkEstablishment());
        Assert.Equal(0, calls);
    }

    [Fact]
    public void Dispose_EndsTheLink()
    {
        OpenRegistered(null);
        system.Dispose();
        // A second Dispose, as IDisposable allows, frees nothing again.
        system.Dispose();
        // Cleared so that the class's Dispose does not dispose it a third time.
        system = null;
        AssertPortFree(localPort);
    }

    [Fact]
    public void WrongKey_GetsNoAnswer_AndAnAnswerWhoseDigestFailsIsDropped()
    {
        StartRepeater(Key);
        byte[] otherKey = Key.Reverse().ToArray();
        // Open succeeds: the keys are only compared through the digest on the wire.
        Assert.Equal(0, Open(otherKey));
        // 1.5 seconds covers at least one resend of the registration request.
        Assert.False(statuses.TryTake(out _, 1500));
        Assert.Contains("dropped a packet", repeaterLog.ToString());
        // The repeater drops the bad packet before it logs anything about the request.
        Assert.DoesNotContain("registration request", repeaterLog.ToString());

        // The system checks the answers too: one under the repeater's key is dropped, one under
        // its own is taken.
        using (UdpClient peer = new UdpClient(AddressFamily.InterNetwork))
        {
            IPEndPoint target = new IPEndPoint(IPAddress.Loopback, localPort);
            // Signed with the repeater's key, so the system's digest check under otherKey fails
            // and LinkWire.Read returns null.
            byte[] answer = LinkWire.Write(LinkWire.RegistrationAnswer, RepeaterID, new byte[0], Key);
            peer.Send(answer, answer.Length, target);
            Assert.False(statuses.TryTake(out _, 500));
            // Signed with the system's own key, so the answer is accepted even though the repeater
            // never sent it.
            answer = LinkWire.Write(LinkWire.RegistrationAnswer, RepeaterID, new byte[0], otherKey);
            peer.Send(answer, answer.Length, target);
            Assert.Equal(Registered, NextStatus());
        }
    }

    [Fact]
    public void Calls_OutOfOrder_AreRefused()
    {
        // With no InitPeer yet there is no registration, and with no socket there is nothing to
        // stop or deregister.
        Assert.Equal(RemoteSystem.ErrorNotInitialized, system.StartLinkEstablishment());
        Assert.Equal(RemoteSystem.ErrorLinkNotRunning, system.StopLinkEstablishment());
        Assert.Equal(RemoteSystem.ErrorLinkNotRunning, system.SendDeregistrationToAll());
        // The missing key is refused before any field is stored, so the next Start still finds no
        // registration.
        Assert.Equal(RemoteSystem.ErrorNoKey, system.InitPeer(1, LocalID, localPort, Loopback, RepeaterPort, 3, true, null, false, false, false, false, false, false, false, false, false, 1, 0, 0, 0));
        Assert.Equal(RemoteSystem.ErrorNotInitialized, system.StartLinkEstablishment());
        Assert.Equal(0, Open(null));
        // While the link runs, both InitPeer and StartLinkEstablishment refuse with
        // ErrorLinkRunning.
        Assert.Equal(RemoteSystem.ErrorLinkRunning, Open(null));
    }

    [Fact]
    public void TakenPort_IsRefused()
    {
        using (UdpClient taken = new UdpClient(new IPEndPoint(IPAddress.Any, localPort)))
        {
            // The link binds exclusively, so the bind throws and Start returns
            // ErrorPortUnavailable.
            Assert.Equal(RemoteSystem.ErrorPortUnavailable, Open(null));
        }
    }
}
