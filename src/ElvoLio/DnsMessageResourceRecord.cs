/*
 * Holds one DNS resource record, with RDATA kept as text rather than raw bytes. DnsHelper treats
 * the RDATA of type-1 records as an address string. ToString writes NAME and RDATA in quotes and
 * the other fields as numbers.
 */
using System;
using System.Text;

namespace ElvoLio
{
    class DnsMessageResourceRecord
    {
        public string NAME { get; set; }
        public UInt16 TYPE { get; set; }
        public UInt16 CLASS { get; set; }
        public UInt32 TTL { get; set; }
        public UInt16 RDLENGTH { get; set; }
        public string RDATA { get; set; }

        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            str.Append("{");
            str.Append(string.Format("\"NAME\":\"{0}\",\"TYPE\":{1},\"CLASS\":{2},\"TTL\":{3},\"RDLENGTH\":{4},\"RDATA\":\"{5}\"", NAME, TYPE, CLASS, TTL, RDLENGTH, RDATA));
            str.Append("}");
            return str.ToString();
        }

    }
}
