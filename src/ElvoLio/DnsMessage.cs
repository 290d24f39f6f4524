/*
 * Holds a parsed DNS message as a header plus its question, answer, authority and additional
 * sections, and renders it as JSON-like text for logging. ToString hands each part to the ToString
 * of the header, question and record classes and joins the results under fixed keys.
 */
using System.Collections.Generic;
using System.Text;

namespace ElvoLio
{
    class DnsMessage
    {
        public DnsMessageHeader Header { get; set; }
        public DnsMessageQuestion Question { get; set; }
        /// <summary>
        /// Answer, Authority and Additional are lists of resource records, and DnsHelper reads only
        /// Answer.
        /// </summary>
        public List<DnsMessageResourceRecord> Answer { get; set; }
        public List<DnsMessageResourceRecord> Authority { get; set; }
        public List<DnsMessageResourceRecord> Additional { get; set; }

        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            str.Append("{");
            str.Append("\"Header\":");
            // A null Header or Question writes nothing after its key, so the text shows "Header":
            // followed directly by a comma.
            if (Header != null)
            {
                str.Append(Header.ToString());
            }
            str.Append(",");
            str.Append("\"Question\":");
            if (Question != null)
            {
                str.Append(Question.ToString());
            }
            str.Append(",");
            str.Append("\"Answer\":[");
            // Null and empty lists both render as []. For two records the output is [r0,r1],
            // because the comma is written only while i is below Count - 1.
            if (Answer != null && Answer.Count > 0)
            {
                for (int i = 0; i < Answer.Count; i++)
                {
                    str.Append(Answer[i].ToString());
                    if (i < Answer.Count - 1)
                    {
                        str.Append(",");
                    }
                }
            }
            str.Append("],");
            str.Append("\"Authority\":[");
            if (Authority != null && Authority.Count > 0)
            {
                for (int i = 0; i < Authority.Count; i++)
                {
                    str.Append(Authority[i].ToString());
                    if (i < Authority.Count - 1)
                    {
                        str.Append(",");
                    }
                }
            }
            str.Append("],");
            str.Append("\"Additional\":[");
            if (Additional != null && Additional.Count > 0)
            {
                for (int i = 0; i < Additional.Count; i++)
                {
                    str.Append(Additional[i].ToString());
                    if (i < Additional.Count - 1)
                    {
                        str.Append(",");
                    }
                }
            }
            str.Append("]");
            str.Append("}");
            return str.ToString();

        }
    }
}
