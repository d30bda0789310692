/*
 * Holds one captured packet within a conversation: its parsed header, raw payload, capture time
 * and the SEND or RECEIVE label from Conversation.SendOrREC; TCPConversationData reads Header and
 * Data length to position it.
 */
using System;

namespace PacketAssort
{
    public class ConversationList
    {
        private DateTime dateTime;
        private byte[] data;
        private String sendOrRec;
        private PacketHeader header;

        public PacketHeader Header
        {
            get { return header; }
            set { header = value; }
        }

        public String SendOrRec
        {
            get { return sendOrRec; }
            set { sendOrRec = value; }
        }

        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        public DateTime DateTime
        {
            get { return dateTime; }
            set { dateTime = value; }
        }
    }
}
