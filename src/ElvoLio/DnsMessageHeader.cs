/*
 * Mirrors the DNS header: a 16-bit ID, the flag fields and the four section counts. ToString
 * writes every field as an unquoted number inside one JSON-like object.
 */
using System;
using System.Text;

namespace ElvoLio
{
    class DnsMessageHeader
    {
        public UInt16 ID { get; set; }
        /// <summary>
        /// The flag fields are plain ints, so nothing here limits QR or AA to one bit, or OPCODE
        /// and RCODE to four bits.
        /// </summary>
        public int QR { get; set; }
        public int OPCODE { get; set; }
        public int AA { get; set; }
        public int TC { get; set; }
        public int RD { get; set; }
        public int RA { get; set; }
        public int Z { get; set; }
        public int RCODE { get; set; }
        public UInt16 QDCOUNT { get; set; }
        public UInt16 ANCOUNT { get; set; }
        public UInt16 NSCOUNT { get; set; }
        public UInt16 ARCOUNT { get; set; }

        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            str.Append("{");
            str.Append(string.Format("\"ID\":{0},\"QR\":{1},\"OPCODE\":{2},\"AA\":{3},\"TC\":{4},\"RD\":{5},\"RA\":{6},\"Z\":{7},\"RCODE\":{8},\"QDCOUNT\":{9},\"ANCOUNT\":{10},\"NSCOUNT\":{11},\"ARCOUNT\":{12}", ID, QR, OPCODE, AA, TC, RD, RA, Z, RCODE, QDCOUNT, ANCOUNT, NSCOUNT, ARCOUNT));
            str.Append("}");
            return str.ToString();
        }
    }
}
