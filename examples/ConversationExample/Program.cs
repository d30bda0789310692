/*
 * Feeds a short made-up exchange between this host and a documentation-range server into the
 * static Conversation store, then prints each conversation's packets. Main resets the store, and
 * every packet goes through Add, which sets the header's protocol, stores the packet and prints
 * which conversation took it and whether that conversation was new. The listing loop then walks
 * conversation numbers from 1 up to the store's count.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PacketAssort;

namespace ConversationExample
{
    class Program
    {
        static void Add(PacketHeader header, TransportProtocl protocol, string payload)
        {
            uint conIndex = 0;
            bool isAdd = false;
            // The protocol has to be set before storing: the tests show that a header marked
            // UNKNOWN is never stored.
            header.Protocol = protocol;
            Conversation.AddToDictionary(header, Encoding.ASCII.GetBytes(payload), DateTime.Now, ref conIndex, ref isAdd);
            Console.WriteLine("{0} {1}:{2} -> conversation {3}{4}", protocol, header.SrcIP, header.SrcPort, conIndex, isAdd ? " (new)" : "");
        }

        static void Main()
        {
            // SendOrREC takes this host's first IPv4 address as its own.
            IPAddress found = Array.Find(Dns.GetHostEntry(Dns.GetHostName()).AddressList, a => a.AddressFamily == AddressFamily.InterNetwork);
            string local = (found ?? IPAddress.Loopback).ToString();
            string server = "192.0.2.10";

            Conversation.InitDictionary();
            // This segment is added before the one it follows. "abc" at seq 1 is 3 bytes, so it
            // ends at 4, where "de" starts. Ack 502 covers the server's "xy" at seq 500 plus its 2
            // bytes.
            Add(new TCPPakcetHeader(local, server, "50000", "80", 4, 502, 0), TransportProtocl.TCP, "de");
            Add(new TCPPakcetHeader(local, server, "50000", "80", 1, 0, 0), TransportProtocl.TCP, "abc");
            Add(new TCPPakcetHeader(server, local, "80", "50000", 500, 4, 0), TransportProtocl.TCP, "xy");
            Add(new TCPPakcetHeader(local, server, "50000", "80", 1, 0, 0), TransportProtocl.TCP, "abc");
            Add(new UPDPakcetHeader(local, server, "53000", "53"), TransportProtocl.UDP, "query");
            Add(new UPDPakcetHeader(server, local, "53", "53000"), TransportProtocl.UDP, "answer");

            // Conversation numbers start at 1 after InitDictionary, so 1 through Count covers
            // every stored conversation.
            for (uint i = 1; i <= Conversation.ConversationDic.Count; i++)
            {
                Console.WriteLine("Conversation {0}: {1} packets", i, Conversation.LookUPConversationPacket(i));
                foreach (ConversationList packet in Conversation.LookUPConversation(i).PacketData)
                {
                    // The as cast gives null for UDP headers, which then print without seq and
                    // ack.
                    TCPPakcetHeader tcp = packet.Header as TCPPakcetHeader;
                    Console.WriteLine("  {0,-7} {1} \"{2}\"{3}", packet.SendOrRec, packet.Header.SrcIP, Encoding.ASCII.GetString(packet.Data),
                        tcp == null ? "" : string.Format(" seq={0} ack={1}", tcp.Seq, tcp.Ack));
                }
            }
        }
    }
}
