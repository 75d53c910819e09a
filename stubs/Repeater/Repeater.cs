// Stand-in for the remote repeater (a device) that the link-establishment library registers with.
// It answers registration and deregistration requests on a loopback port in the wire format of
// stubs/RemoteSystem.cs, drops packets whose digest fails, and prints a line for each request.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public sealed class Repeater : IDisposable
{
    readonly UdpClient socket;
    readonly uint peerID;
    readonly byte[] key;
    readonly TextWriter log;
    readonly Thread thread;

    public Repeater(ushort port, uint peerID, byte[] key, TextWriter log)
    {
        socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        this.peerID = peerID;
        this.key = key;
        this.log = log;
        thread = new Thread(Run) { IsBackground = true };
        thread.Start();
    }

    void Run()
    {
        while (true)
        {
            IPEndPoint from = null;
            byte[] packet;
            try
            {
                packet = socket.Receive(ref from);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // Dispose closed the socket.
                return;
            }
            byte[] body = LinkWire.Read(packet, key, out byte kind, out uint senderID);
            if (body == null)
            {
                log.WriteLine($"dropped a packet from {from}: too short, or its digest fails");
            }
            else if (kind == LinkWire.RegistrationRequest)
            {
                log.WriteLine($"registration request from peer {senderID}: {LinkWire.Describe(body)}");
                Answer(LinkWire.RegistrationAnswer, from);
            }
            else if (kind == LinkWire.DeregistrationRequest)
            {
                log.WriteLine($"deregistration request from peer {senderID}");
                Answer(LinkWire.DeregistrationAnswer, from);
            }
        }
    }

    void Answer(byte kind, IPEndPoint to)
    {
        byte[] packet = LinkWire.Write(kind, peerID, new byte[0], key);
        socket.Send(packet, packet.Length, to);
    }

    public void Dispose()
    {
        socket.Close();
        thread.Join();
    }

    // Arguments: PORT ID [KEY], the key in hex, left-padded with zeros to 20 bytes.
    static void Main(string[] args)
    {
        byte[] key = null;
        if (args.Length > 2)
        {
            string hex = args[2].PadLeft(2 * LinkWire.KeyLength, '0');
            key = new byte[LinkWire.KeyLength];
            for (int i = 0; i < key.Length; i++)
            {
                key[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
        }
        using (new Repeater(ushort.Parse(args[0]), uint.Parse(args[1]), key, Console.Out))
        {
            Console.WriteLine($"repeater {args[1]} answering on 127.0.0.1:{args[0]}" + (key == null ? "" : " with a key"));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
