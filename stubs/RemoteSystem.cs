// Stand-in for the native link-establishment library that the module was linked with: it holds
// the bodies of the six RemoteSystem functions that Module1.cs declares, and does their work over
// UDP on the addresses that it is given.
//
// Wire format, shared with stubs/Repeater (LinkWire below). Every packet is
//   kind (1 byte) | sender's peer ID (4 bytes, network order) | body | digest
// Kinds: 1 registration request, 2 its answer, 3 deregistration request, 4 its answer. A
// registration request's body is localType (1 byte), systemID (2, network order), the nine feature
// flags as bits 0-8 in the order InitPeer takes them (2, network order), stateStatus,
// signalingMode, slot1Config and slot2Config (1 byte each); the other kinds have no body. With a
// key, the digest is the first 10 bytes of the HMAC-SHA1, under the 20-byte key, of all that comes
// before it; without a key there is none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

internal partial class Module1
{
    public static unsafe partial NativeRemoteSystem* ConstructRemoteSystem(NativeRemoteSystem* system, StatusListener* statusBridge)
    {
        // The state is kept as a GCHandle in the block's first 4 bytes, as the module keeps its
        // other handles.
        *(int*)system = ((IntPtr)GCHandle.Alloc(new RemoteSystem(statusBridge))).ToInt32();
        return system;
    }

    public static unsafe partial void DestructRemoteSystem(NativeRemoteSystem* system)
    {
        RemoteSystem.Of(system).StopLinkEstablishment();
        ((GCHandle)new IntPtr(*(int*)system)).Free();
        *(int*)system = 0;
    }

    public static unsafe partial int RemoteSystemInitPeer(NativeRemoteSystem* system, byte localType, uint localID, ushort localPort, uint remoteIPAddress, ushort remotePort, ushort systemID, bool authSupport, byte* authKey, bool altUDPTransport, bool voiceSupport, bool dataSupport, bool slaveSupport, bool masterSupport, bool consoleAppSupport, bool monitorSupport, bool csbkSupport, bool remoteProgramSupport, byte stateStatus, byte signalingMode, byte slot1Config, byte slot2Config)
    {
        return RemoteSystem.Of(system).InitPeer(localID, localPort, ConvertByteOrder(remoteIPAddress), remotePort, LinkWire.Registration(localType, systemID, new[] { altUDPTransport, voiceSupport, dataSupport, slaveSupport, masterSupport, consoleAppSupport, monitorSupport, csbkSupport, remoteProgramSupport }, stateStatus, signalingMode, slot1Config, slot2Config), authSupport, authKey);
    }

    public static unsafe partial int RemoteSystemStartLinkEstablishment(NativeRemoteSystem* system)
    {
        return RemoteSystem.Of(system).StartLinkEstablishment();
    }

    public static unsafe partial int RemoteSystemStopLinkEstablishment(NativeRemoteSystem* system)
    {
        return RemoteSystem.Of(system).StopLinkEstablishment();
    }

    public static unsafe partial int RemoteSystemSendDeregistrationToAll(NativeRemoteSystem* system)
    {
        return RemoteSystem.Of(system).SendDeregistrationToAll();
    }
}

internal sealed unsafe class RemoteSystem
{
    public const int Success = 0;
    public const int ErrorLinkRunning = 1;
    public const int ErrorNoKey = 2;
    public const int ErrorNotInitialized = 3;
    public const int ErrorPortUnavailable = 4;
    public const int ErrorLinkNotRunning = 5;

    // Status events: eventType, then eventID; peerID is the peer's own ID.
    public const uint EventTypePeer = 1;
    public const uint EventPeerRegistered = 1;
    public const uint EventPeerDeregistered = 2;

    const int ResendMilliseconds = 1000;
    const int PollMicroseconds = 100000;

    readonly StatusListener* statusBridge;
    readonly object sync = new object();
    readonly Dictionary<uint, IPEndPoint> peers = new Dictionary<uint, IPEndPoint>();
    uint localID;
    ushort localPort;
    IPEndPoint remote;
    byte[] registration;
    byte[] key;
    UdpClient socket;
    Thread thread;
    bool deregistered;

    public RemoteSystem(StatusListener* statusBridge)
    {
        this.statusBridge = statusBridge;
    }

    public static RemoteSystem Of(NativeRemoteSystem* system)
    {
        return (RemoteSystem)((GCHandle)new IntPtr(*(int*)system)).Target;
    }

    public int InitPeer(uint localID, ushort localPort, uint networkAddress, ushort remotePort, byte[] registration, bool authSupport, byte* authKey)
    {
        lock (sync)
        {
            if (socket != null)
            {
                return ErrorLinkRunning;
            }
            if (authSupport && authKey == null)
            {
                return ErrorNoKey;
            }
            this.localID = localID;
            this.localPort = localPort;
            remote = new IPEndPoint(new IPAddress(networkAddress), remotePort);
            this.registration = registration;
            key = null;
            if (authSupport)
            {
                // The key's length is not passed: it is always 20 bytes.
                key = new byte[LinkWire.KeyLength];
                Marshal.Copy((IntPtr)authKey, key, 0, key.Length);
            }
            return Success;
        }
    }

    public int StartLinkEstablishment()
    {
        lock (sync)
        {
            if (registration == null)
            {
                return ErrorNotInitialized;
            }
            if (socket != null)
            {
                return ErrorLinkRunning;
            }
            // Mono binds with SO_REUSEADDR unless told otherwise, which would hide a taken port.
            UdpClient bound = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = true };
            try
            {
                bound.Client.Bind(new IPEndPoint(IPAddress.Any, localPort));
            }
            catch (SocketException)
            {
                bound.Close();
                return ErrorPortUnavailable;
            }
            socket = bound;
            deregistered = false;
            thread = new Thread(Run) { IsBackground = true };
            thread.Start(bound);
            return Success;
        }
    }

    public int StopLinkEstablishment()
    {
        UdpClient closing;
        Thread ending;
        lock (sync)
        {
            if (socket == null)
            {
                return ErrorLinkNotRunning;
            }
            // Peers that are asked to deregister get a moment to answer before the socket closes.
            int until = Environment.TickCount + ResendMilliseconds;
            while (deregistered && peers.Count > 0 && until - Environment.TickCount > 0)
            {
                Monitor.Wait(sync, until - Environment.TickCount);
            }
            closing = socket;
            ending = thread;
            socket = null;
            peers.Clear();
        }
        closing.Close();
        // Once this returns no status change can reach a bridge that is about to be freed; a
        // handler that stops the link from the link's own thread cannot wait for itself.
        if (ending != Thread.CurrentThread)
        {
            ending.Join();
        }
        return Success;
    }

    public int SendDeregistrationToAll()
    {
        lock (sync)
        {
            if (socket == null)
            {
                return ErrorLinkNotRunning;
            }
            deregistered = true;
            foreach (IPEndPoint peer in peers.Values)
            {
                Send(socket, LinkWire.DeregistrationRequest, new byte[0], peer);
            }
            return Success;
        }
    }

    void Send(UdpClient via, byte kind, byte[] body, IPEndPoint to)
    {
        byte[] packet = LinkWire.Write(kind, localID, body, key);
        via.Send(packet, packet.Length, to);
    }

    // The link's own thread: registers with the remote until it answers, and takes the answers.
    void Run(object state)
    {
        UdpClient link = (UdpClient)state;
        int lastSent = Environment.TickCount - ResendMilliseconds;
        while (true)
        {
            lock (sync)
            {
                if (socket != link)
                {
                    return;
                }
                if (peers.Count == 0 && !deregistered && Environment.TickCount - lastSent >= ResendMilliseconds)
                {
                    Send(link, LinkWire.RegistrationRequest, registration, remote);
                    lastSent = Environment.TickCount;
                }
            }
            byte[] packet;
            IPEndPoint from = null;
            try
            {
                if (!link.Client.Poll(PollMicroseconds, SelectMode.SelectRead))
                {
                    continue;
                }
                packet = link.Receive(ref from);
            }
            catch (SocketException)
            {
                continue;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            if (LinkWire.Read(packet, key, out byte kind, out uint peerID) == null)
            {
                continue;
            }
            uint eventID = 0;
            lock (sync)
            {
                if (socket != link)
                {
                    return;
                }
                if (kind == LinkWire.RegistrationAnswer && !deregistered && !peers.ContainsKey(peerID))
                {
                    peers[peerID] = from;
                    eventID = EventPeerRegistered;
                }
                else if (kind == LinkWire.DeregistrationAnswer && peers.Remove(peerID))
                {
                    eventID = EventPeerDeregistered;
                    Monitor.PulseAll(sync);
                }
            }
            // Raised outside the lock, so that a handler may call back into the link.
            if (eventID != 0)
            {
                Module1.RaiseStatusChange((StatusBridge*)statusBridge, EventTypePeer, eventID, peerID);
            }
        }
    }
}

// The wire format described at the top of this file.
internal static class LinkWire
{
    public const byte RegistrationRequest = 1;
    public const byte RegistrationAnswer = 2;
    public const byte DeregistrationRequest = 3;
    public const byte DeregistrationAnswer = 4;
    public const int KeyLength = 20;
    const int HeaderLength = 5;
    const int RegistrationLength = 9;
    const int DigestLength = 10;

    public static byte[] Write(byte kind, uint senderID, byte[] body, byte[] key)
    {
        MemoryStream packet = new MemoryStream();
        packet.WriteByte(kind);
        packet.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)senderID)), 0, 4);
        packet.Write(body, 0, body.Length);
        if (key != null)
        {
            packet.Write(Digest(packet.ToArray(), (int)packet.Length, key), 0, DigestLength);
        }
        return packet.ToArray();
    }

    // Returns the body, or null for a packet that is too short or whose digest fails.
    public static byte[] Read(byte[] packet, byte[] key, out byte kind, out uint senderID)
    {
        kind = 0;
        senderID = 0;
        int length = packet.Length - (key == null ? 0 : DigestLength);
        if (length < HeaderLength || (packet[0] == RegistrationRequest && length < HeaderLength + RegistrationLength))
        {
            return null;
        }
        if (key != null && !Digest(packet, length, key).Take(DigestLength).SequenceEqual(packet.Skip(length)))
        {
            return null;
        }
        kind = packet[0];
        senderID = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(packet, 1));
        return packet.Skip(HeaderLength).Take(length - HeaderLength).ToArray();
    }

    public static byte[] Registration(byte localType, ushort systemID, bool[] flags, byte stateStatus, byte signalingMode, byte slot1Config, byte slot2Config)
    {
        int bits = 0;
        for (int i = 0; i < flags.Length; i++)
        {
            bits |= flags[i] ? 1 << i : 0;
        }
        return new byte[] { localType, (byte)(systemID >> 8), (byte)systemID, (byte)(bits >> 8), (byte)bits, stateStatus, signalingMode, slot1Config, slot2Config };
    }

    // A registration request's fields, as the repeater prints them.
    public static string Describe(byte[] registration)
    {
        return $"localType {registration[0]}, systemID {registration[1] << 8 | registration[2]}, flags 0x{registration[3] << 8 | registration[4]:X3}, stateStatus {registration[5]}, signalingMode {registration[6]}, slot1Config {registration[7]}, slot2Config {registration[8]}";
    }

    static byte[] Digest(byte[] packet, int length, byte[] key)
    {
        using (HMACSHA1 hmac = new HMACSHA1(key))
        {
            return hmac.ComputeHash(packet, 0, length);
        }
    }
}
