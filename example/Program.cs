using System;
using System.Net;
using System.Threading;
using LEAdaptor;

// Registers with a remote system, prints its status changes for a few seconds, then closes.
// Arguments: LOCAL_ID LOCAL_PORT REMOTE_ADDRESS REMOTE_PORT [KEY], the key in hex, left-padded with
// zeros to the 20 bytes that the link reads.
static class Program
{
    static void Main(string[] args)
    {
        byte[] address = IPAddress.Parse(args[2]).GetAddressBytes();
        // The address goes in as a number in host byte order: 127.0.0.1 is 0x7F000001.
        uint remoteIPAddress = (uint)(address[0] << 24 | address[1] << 16 | address[2] << 8 | address[3]);
        byte[] key = null;
        if (args.Length > 4)
        {
            string hex = args[4].PadLeft(40, '0');
            key = new byte[20];
            for (int i = 0; i < key.Length; i++)
            {
                key[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
        }
        using (MRemoteSystem system = new MRemoteSystem())
        {
            system.OnStatusChange += (eventType, eventID, peerID) => Console.WriteLine($"status change: eventType {eventType}, eventID {eventID}, peerID {peerID}");
            int code = system.Open(1, uint.Parse(args[0]), ushort.Parse(args[1]), remoteIPAddress, ushort.Parse(args[3]), 1, key);
            Console.WriteLine($"Open: {code}");
            if (code != 0)
            {
                return;
            }
            Thread.Sleep(3000);
            Console.WriteLine($"Close: {system.Close()}");
        }
    }
}
