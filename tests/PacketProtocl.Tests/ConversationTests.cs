/*
 * Checks how Conversation groups packets into numbered conversations. Both directions of an
 * address and port pair share one conversation, and the protocol keeps TCP and UDP apart. TCP
 * segments are kept in sequence order with repeats dropped, while UDP keeps arrival order. Helpers
 * build headers with their protocol set, store a payload through AddToDictionary and read a
 * conversation's payloads back as text. The constructor resets the static store, so each fact
 * counts conversations from 1.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PacketAssort;
using Xunit;

namespace PacketProtocl.Tests
{
    // Conversation keeps its state in statics: these tests stay in one class so xunit runs them one at a time.
    public class ConversationTests
    {
        const string Remote = "192.0.2.10";
        const string Peer = "198.51.100.5";

        /// <summary>
        /// xunit builds a new instance for every fact, so this reset runs before each one.
        /// </summary>
        public ConversationTests()
        {
            Conversation.InitDictionary();
        }

        static TCPPakcetHeader Tcp(string src, string dst, string srcPort, string dstPort, int seq, int ack)
        {
            TCPPakcetHeader header = new TCPPakcetHeader(src, dst, srcPort, dstPort, seq, ack, 0);
            // The protocol is set explicitly because a header left as UNKNOWN would not be stored.
            header.Protocol = TransportProtocl.TCP;
            return header;
        }

        static PacketHeader Udp(string src, string dst, string srcPort, string dstPort)
        {
            UPDPakcetHeader header = new UPDPakcetHeader(src, dst, srcPort, dstPort);
            header.Protocol = TransportProtocl.UDP;
            return header;
        }

        /// <summary>
        /// The two ref outputs are returned as one tuple so a single Assert.Equal can check both.
        /// </summary>
        static (uint index, bool isAdd) Add(PacketHeader header, string payload)
        {
            uint index = 0;
            bool isAdd = false;
            Conversation.AddToDictionary(header, Encoding.ASCII.GetBytes(payload), DateTime.Now, ref index, ref isAdd);
            return (index, isAdd);
        }

        /// <summary>
        /// Each payload is followed by '|', so both the order and the count of stored packets show
        /// in one string.
        /// </summary>
        static string Payloads(uint index)
        {
            StringBuilder text = new StringBuilder();
            foreach (ConversationList packet in Conversation.LookUPConversation(index).PacketData)
            {
                text.Append(Encoding.ASCII.GetString(packet.Data)).Append('|');
            }
            return text.ToString();
        }

        // The address SendOrREC takes for this host: the first IPv4 of its DNS entry, else the loopback address.
        static string LocalAddress()
        {
            IPAddress found = Array.Find(Dns.GetHostEntry(Dns.GetHostName()).AddressList, a => a.AddressFamily == AddressFamily.InterNetwork);
            return (found ?? IPAddress.Loopback).ToString();
        }

        [Fact]
        public void PacketsOfOnePairJoinOneConversationInEitherDirection()
        {
            // The reply with swapped ends joins conversation 1. Source port 5001 makes
            // conversation 2. UDP with conversation 1's exact addresses and ports makes 3, so the
            // protocol is part of what tells conversations apart.
            Assert.Equal((1u, true), Add(Tcp(Peer, Remote, "5000", "80", 1, 0), "a"));
            Assert.Equal((1u, false), Add(Tcp(Remote, Peer, "80", "5000", 100, 2), "b"));
            Assert.Equal((2u, true), Add(Tcp(Peer, Remote, "5001", "80", 1, 0), "c"));
            Assert.Equal((3u, true), Add(Udp(Peer, Remote, "5000", "80"), "d"));
            Assert.Equal((3u, false), Add(Udp(Remote, Peer, "80", "5000"), "e"));
        }

        [Fact]
        public void TcpKeepsSequenceOrderPlacesPeerAfterAckedSegmentAndDropsRepeats()
        {
            // "de" at seq 4 arrives first, but "abc" at seq 1 spans 3 bytes and ends at 4, so "de"
            // belongs after it. "xy" acks 4, so it follows "abc", and "de" acks 502 = 500 + 2, so
            // it follows "xy".
            Add(Tcp(Peer, Remote, "5000", "80", 4, 502), "de");
            Add(Tcp(Peer, Remote, "5000", "80", 1, 0), "abc");
            Add(Tcp(Remote, Peer, "80", "5000", 500, 4), "xy");
            Add(Tcp(Peer, Remote, "5000", "80", 1, 0), "abc");

            // The second "abc" with the same sequence number is not stored again.
            Assert.Equal("abc|xy|de|", Payloads(1));
        }

        [Fact]
        public void UdpKeepsArrivalOrderWithRepeats()
        {
            Add(Udp(Peer, Remote, "53000", "53"), "q");
            Add(Udp(Remote, Peer, "53", "53000"), "r");
            Add(Udp(Peer, Remote, "53000", "53"), "q");

            // The repeated "q" is kept, unlike the repeated TCP segment.
            Assert.Equal("q|r|q|", Payloads(1));
        }

        [Fact]
        public void LookUpFindsConversationByIndexAndNothingForUnknownIndex()
        {
            Add(Udp(Peer, Remote, "53000", "53"), "q");
            Add(Tcp(Peer, Remote, "5000", "80", 1, 0), "a");
            Add(Tcp(Remote, Peer, "80", "5000", 100, 2), "b");

            // The UDP packet took conversation 1, and both TCP directions share conversation 2.
            Assert.Equal(2, Conversation.ConversationDic.Count);
            Assert.Equal("a|b|", Payloads(2));
            Assert.Equal(2, Conversation.LookUPConversationPacket(2));
            Assert.Null(Conversation.LookUPConversation(3));
            Assert.Equal(0, Conversation.LookUPConversationPacket(3));
        }

        [Fact]
        public void InitDictionaryEmptiesAndRestartsNumbering()
        {
            Add(Udp(Peer, Remote, "53000", "53"), "q");
            // A different source port gives a second conversation, so there is more than one to
            // clear.
            Add(Udp(Peer, Remote, "53001", "53"), "q");

            Conversation.InitDictionary();

            Assert.Empty(Conversation.ConversationDic);
            Assert.Null(Conversation.LookUPConversation(1));
            // Numbering starts again at 1 instead of carrying on from 3.
            Assert.Equal((1u, true), Add(Udp(Peer, Remote, "53002", "53"), "q"));
        }

        [Fact]
        public void EachPacketIsMarkedSendOrReceiveAgainstThisHost()
        {
            string local = LocalAddress();
            Assert.Equal("SEND", Conversation.SendOrREC(local));
            Assert.Equal("RECEIVE", Conversation.SendOrREC(Remote));

            // A fixed time is needed because the Add helper stamps DateTime.Now, which the test
            // could not compare.
            DateTime time = new DateTime(2026, 12, 11, 8, 0, 0);
            PacketHeader sent = Udp(local, Remote, "53000", "53");
            uint index = 0;
            bool isAdd = false;
            Conversation.AddToDictionary(sent, new byte[] { 1, 2 }, time, ref index, ref isAdd);
            Add(Udp(Remote, local, "53", "53000"), "r");

            ConversationList first = Conversation.LookUPConversation(index).PacketData[0];
            Assert.Equal("SEND", first.SendOrRec);
            Assert.Equal(time, first.DateTime);
            Assert.Equal(new byte[] { 1, 2 }, first.Data);
            // The stored header is the very object passed in.
            Assert.Same(sent, first.Header);
            Assert.Equal("RECEIVE", Conversation.LookUPConversation(index).PacketData[1].SendOrRec);
        }

        [Fact]
        public void UnknownProtocolIsNotStored()
        {
            // The same header object is added twice, and neither copy may appear.
            UPDPakcetHeader header = new UPDPakcetHeader(Peer, Remote, "7000", "7000");
            header.Protocol = TransportProtocl.UNKNOWN;
            Add(header, "x");
            Add(header, "x");

            Assert.Empty(Conversation.ConversationDic);
        }
    }
}
