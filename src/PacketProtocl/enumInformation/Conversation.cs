/*
 * Groups captured packets into conversations by protocol and endpoint pair, and numbers each
 * conversation in sequence. AddToDictionary turns a header and payload into a key and a
 * ConversationList entry. It scans the shared static dictionary for a key matching in either
 * direction and passes the entry to that conversation's AddData, or starts a new TCP or UDP
 * container. TCP containers order entries by sequence and acknowledgement numbers, while UDP
 * containers append them. Callers then fetch a conversation or its packet count by index, and
 * InitDictionary resets the shared state.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;

namespace PacketAssort
{
    /// <summary>
    /// Endpoint description stored as a dictionary key; conversations are found by scanning with
    /// LookUPConvesation, not by key equality, so a reversed flow still matches.
    /// </summary>
    public class ConversationKey
    {
        /// <summary>
        /// Conversation number set by AddToDictionary, starting at 1; the index lookups search by
        /// it.
        /// </summary>
        private uint packetIndex;
        private string sourceIP;
        private string desIP;
        private TransportProtocl protocol;
        private string sourcePort;
        private string desPort;

        public string SourceIP
        {
            get { return sourceIP; }
            set { sourceIP = value; }
        }

        public string DesIP
        {
            get { return desIP; }
            set { desIP = value; }
        }

        public TransportProtocl Protocol
        {
            get { return protocol; }
            set { protocol = value; }
        }

        public string SourcePort
        {
            get { return sourcePort; }
            set { sourcePort = value; }
        }

        public string DesPort
        {
            get { return desPort; }
            set { desPort = value; }
        }

        public uint PacketIndex
        {
            get { return packetIndex; }
            set { packetIndex = value; }
        }
    }

    /// <summary>
    /// Endpoint fields of a parsed packet, fixed by the constructor and null after the
    /// parameterless one; Protocol is set separately and picks the container type in
    /// AddToDictionary.
    /// </summary>
    public abstract class PacketHeader
    { 

        private string _srcIP;
        public string SrcIP
        {
            get { return _srcIP; }
        }
        
        private string _dstIP;
        public string DstIP
        {
            get { return _dstIP; }
        }

        private string _srcPort;
        public string SrcPort
        {
            get { return _srcPort; }
        }

        private string _dstPort;
        public string DstPort
        {
            get { return _dstPort; }
        }

        private TransportProtocl protocol;
        public TransportProtocl Protocol
        {
            get { return protocol; }
            set { protocol = value; }
        }


        protected PacketHeader(string srcIP,string dstIP,string srcPort,string dstPort)
        {
            _srcIP = srcIP;
            _dstIP = dstIP;
            _srcPort = srcPort;
            _dstPort = dstPort;
        }

        protected PacketHeader()
        {
        }
    }

    /// <summary>
    /// Seq and Ack drive the ordering in TCPConversationData.
    /// </summary>
    public class TCPPakcetHeader : PacketHeader
    {

        private int _seq;
        public int Seq
        {
            get { return _seq; }
        }

        private int _ack;
        public int Ack
        {
            get { return _ack; }
        }

        private int _fin;
        public int Fin
        {
            get { return _fin; }
        }

        public TCPPakcetHeader()
        {
        }

        public TCPPakcetHeader(string srcIP, string dstIP, string srcPort, string dstPort, int seq, int ack, int fin)
            : base(srcIP, dstIP, srcPort, dstPort)
        {
            _seq = seq;
            _ack = ack;
            _fin = fin;
        }
    }

    public class UPDPakcetHeader : PacketHeader
    {
        public UPDPakcetHeader()
        { }
        public UPDPakcetHeader(string srcIP, string dstIP, string srcPort, string dstPort)
            : base(srcIP, dstIP, srcPort, dstPort)
        { }
    }

    /// <summary>
    /// Entries of one conversation; the base AddData appends in arrival order.
    /// </summary>
    public class ConverationData
    {
        protected List<ConversationList> packetData = new List<ConversationList>();
        public List<ConversationList> PacketData
        {
            get { return packetData; }
        }

        public virtual void AddData(ConversationList data)
        {
            packetData.Add(data);
        }
    }

    class TCPConversationData : ConverationData
    {
        /// <summary>
        /// Walks back from the newest entry; every header must be TCPPakcetHeader and every Data
        /// non-null, or the casts and Length reads throw.
        /// </summary>
        public override void AddData(ConversationList data)
        {
            int seqDiff = 0;
            for (int i = packetData.Count - 1; i >= 0; i-- )
            {
                if (data.Header.SrcIP.Trim() == packetData[i].Header.SrcIP.Trim()) 
                { 
                    // Example: a same-source entry has Seq 1000; a new Seq 1500 gives 500 and goes
                    // right after it, Seq 1000 gives 0 and is dropped as a repeat, Seq 900 is
                    // negative so the scan moves further back.
                    seqDiff = ((TCPPakcetHeader)data.Header).Seq - ((TCPPakcetHeader)packetData[i].Header).Seq;
                    if(seqDiff>=0)
                    {
                        if(seqDiff==0)
                        {
                            return;
                        }
                        else if(seqDiff>0)
                        {
                            packetData.Insert(i+1, data);
                            return;
                        }
                    }
                }
                else 
                {
                    // Example: the peer's entry has Seq 1000 and 200 payload bytes, totalling
                    // 1200; a reply with Ack 1200 or more lands right after it, while Ack 1100
                    // sends the scan back.
                    if (((TCPPakcetHeader)packetData[i].Header).Seq + packetData[i].Data.Length <= ((TCPPakcetHeader)data.Header).Ack
                        || ((TCPPakcetHeader)packetData[i].Header).Seq + packetData[i].Data.Length + 1 == ((TCPPakcetHeader)data.Header).Ack)
                    {
                        packetData.Insert(i + 1, data);
                        return;
                    }
                }
            }
            // Reached on an empty list or when no entry qualifies, so the packet goes to the
            // front.
            packetData.Insert(0, data);
        }
    }

    public enum TransportProtocl
    {
        TCP,
        UDP,
        UNKNOWN,
    }

    public class Conversation
    {
        /// <summary>
        /// Shared by all callers for the process lifetime; searched linearly with
        /// LookUPConvesation.
        /// </summary>
        private static  Dictionary<ConversationKey, ConverationData> conversationDic = new Dictionary<ConversationKey, ConverationData>();
        public static Dictionary<ConversationKey, ConverationData> ConversationDic
        {
            get { return conversationDic; }
        }
        /// <summary>
        /// Next conversation number; InitDictionary sets it back to 1.
        /// </summary>
        private static uint index = 1;
        /// <summary>
        /// Held by the two index lookups while they enumerate conversationDic.
        /// </summary>
        private static  object lockObj = new object();

        /// <summary>
        /// Clears all conversations and restarts numbering, so earlier indexes no longer resolve.
        /// </summary>
        public static void InitDictionary()
        {
            index = 1;
            conversationDic.Clear();
        }

        //Determine Whether There Is A Conversation

        private static bool LookUPConvesation(ConversationKey key1, ConversationKey key2)
        {
            // Keys match when protocols are equal and addresses and ports agree either as given or
            // with source and destination swapped, so both directions share one conversation.
            if (key1.Protocol != key2.Protocol)
            {
                return false;
            }
            else
            {
                if ((key1.SourceIP == key2.DesIP) && (key1.DesIP == key2.SourceIP)
                    && (key1.SourcePort == key2.DesPort) && (key1.DesPort == key2.SourcePort))
                {
                    return true;
                }
                else if ((key1.SourceIP == key2.SourceIP) && (key1.DesIP == key2.DesIP)
                    && (key1.SourcePort == key2.SourcePort) && (key1.DesPort == key2.DesPort))
                {
                    return true;
                }
                else
                    return false;
            }
        }

        //Add Packet Data To Dictionary

        public static void AddToDictionary(PacketHeader header, byte[] data, DateTime time, ref uint conIndex, ref bool isAdd)
        {
            ConversationKey key = new ConversationKey();
            key.SourceIP = header.SrcIP;
            key.DesIP = header.DstIP;
            key.SourcePort = header.SrcPort;
            key.DesPort = header.DstPort;
            key.Protocol = header.Protocol;
            ConversationList conList = new ConversationList();
            conList.DateTime = time;
            conList.Data = data;
            // Direction label comes from resolving the local host on every call.
            conList.SendOrRec = SendOrREC(header.SrcIP);
            conList.Header = header;
            // First matching conversation wins; isAdd false and conIndex tell the caller which
            // existing conversation took the packet.
            foreach (KeyValuePair<ConversationKey, ConverationData> kvPair in conversationDic)
            {
                if (LookUPConvesation(kvPair.Key, key))
                {
                    isAdd = false;
                    conIndex = kvPair.Key.PacketIndex;
                    kvPair.Value.AddData(conList);
                    return;
                }
            }
            // Post-increment: the first conversation gets 1, the next 2.
            key.PacketIndex = index++;
            isAdd = true;
            conIndex = key.PacketIndex;
            ConverationData conversationData = null;
            // Protocol fixes how later packets are ordered: TCP by sequence and acknowledgement,
            // UDP by arrival.
            if (header.Protocol == TransportProtocl.TCP)
            {
                conversationData = new TCPConversationData();
            }
            else if (header.Protocol == TransportProtocl.UDP)
            {
                conversationData = new UDPConversationData();
            }
            else
            {
                return;
            }
            conversationData.AddData(conList);
            conversationDic.Add(key, conversationData);

        }


        /// <summary>
        /// Linear scan by index; null when no conversation has it, as after InitDictionary.
        /// </summary>
        public static ConverationData LookUPConversation(uint index)
        {
            lock (lockObj)
            {
                foreach (KeyValuePair<ConversationKey, ConverationData> kvPair in conversationDic)
                {
                    if (kvPair.Key.PacketIndex == index)
                    {
                        return kvPair.Value;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Entry count of the indexed conversation, or 0 when no conversation has that index.
        /// </summary>
        public static int LookUPConversationPacket(uint index)
        {
            lock (lockObj)
            {
                foreach (KeyValuePair<ConversationKey, ConverationData> kvPair in conversationDic)
                {
                    if (kvPair.Key.PacketIndex == index)
                    {
                        return kvPair.Value.PacketData.Count;
                    }
                }
                return 0;
            }
        }


        /// <summary>
        /// SEND when the source equals, case-insensitively, the first IPv4 address resolved for
        /// this host's name, otherwise RECEIVE.
        /// </summary>
        public static string SendOrREC(string sourceIP)
        {
            // Used when the host resolves to no IPv4 address.
            IPAddress addr = IPAddress.Loopback;
            IPAddress[] addrList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            foreach (IPAddress address in addrList)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    addr = address;
                    break;
                }
            }
            if (string.Compare(sourceIP, addr.ToString(), true) == 0)
            {
                return "SEND";
            }
            return "RECEIVE";
        }
    }

    /// <summary>
    /// Appends in arrival order with no reordering or duplicate check.
    /// </summary>
    class UDPConversationData : ConverationData
    {
        public override void AddData(ConversationList data)
        {
            base.AddData(data);
        }
    }
}
