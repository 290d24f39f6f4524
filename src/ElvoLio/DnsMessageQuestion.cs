/*
 * Holds one DNS question entry. ToString quotes QNAME as a string and writes QTYPE and QCLASS as
 * numbers, for example {"QNAME":"a.b","QTYPE":1,"QCLASS":1}.
 */
using System;
using System.Text;

namespace ElvoLio
{
    class DnsMessageQuestion
    {
        public string QNAME { get; set; }
        public UInt16 QTYPE { get; set; }
        public UInt16 QCLASS { get; set; }
        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            str.Append("{");
            str.Append(string.Format("\"QNAME\":\"{0}\",\"QTYPE\":{1},\"QCLASS\":{2}", QNAME, QTYPE, QCLASS));
            str.Append("}");
            return str.ToString();
        }
    }
}
