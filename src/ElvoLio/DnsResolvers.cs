using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace ElvoLio
{
    /// <summary>
    /// DNS over HTTPS (RFC 8484) in the DNS wire format.
    /// </summary>
    static class DnsResolvers
    {
        static readonly Random random = new Random();

        /// <summary>
        /// Asks url for the A records of host, as GET ?dns= when isGet, else as POST; an HTTP error
        /// status or an unreadable reply throws.
        /// </summary>
        public static DnsMessage ResolverDoH(string host, string url, bool isGet)
        {
            var query = BuildQuery(host);
            var dns = Convert.ToBase64String(query).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var request = (HttpWebRequest)WebRequest.Create(isGet ? url + "?dns=" + dns : url);
            request.Accept = "application/dns-message";
            if (!isGet)
            {
                request.Method = "POST";
                request.ContentType = "application/dns-message";
                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(query, 0, query.Length);
                }
            }

            using (var response = request.GetResponse())
            using (var responseStream = response.GetResponseStream())
            using (var reply = new MemoryStream())
            {
                responseStream.CopyTo(reply);
                return Parse(reply.ToArray());
            }
        }

        /// <summary>
        /// A random ID, RD set, and one question: host, type A (1), class IN (1).
        /// </summary>
        static byte[] BuildQuery(string host)
        {
            var query = new List<byte>();
            var id = new byte[2];
            random.NextBytes(id);
            query.AddRange(id);
            query.AddRange(new byte[] { 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 });
            foreach (var label in host.TrimEnd('.').Split('.'))
            {
                var bytes = Encoding.ASCII.GetBytes(label);
                query.Add((byte)bytes.Length);
                query.AddRange(bytes);
            }
            query.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            return query.ToArray();
        }

        static DnsMessage Parse(byte[] data)
        {
            int pos = 0;
            var header = new DnsMessageHeader { ID = ReadUInt16(data, ref pos) };
            int flags = ReadUInt16(data, ref pos);
            header.QR = flags >> 15;
            header.OPCODE = (flags >> 11) & 0xF;
            header.AA = (flags >> 10) & 1;
            header.TC = (flags >> 9) & 1;
            header.RD = (flags >> 8) & 1;
            header.RA = (flags >> 7) & 1;
            header.Z = (flags >> 4) & 7;
            header.RCODE = flags & 0xF;
            header.QDCOUNT = ReadUInt16(data, ref pos);
            header.ANCOUNT = ReadUInt16(data, ref pos);
            header.NSCOUNT = ReadUInt16(data, ref pos);
            header.ARCOUNT = ReadUInt16(data, ref pos);

            var msg = new DnsMessage { Header = header };
            for (int i = 0; i < header.QDCOUNT; i++)
            {
                var question = new DnsMessageQuestion { QNAME = ReadName(data, ref pos) };
                question.QTYPE = ReadUInt16(data, ref pos);
                question.QCLASS = ReadUInt16(data, ref pos);
                msg.Question = msg.Question ?? question;
            }
            msg.Answer = ReadRecords(data, ref pos, header.ANCOUNT);
            msg.Authority = ReadRecords(data, ref pos, header.NSCOUNT);
            msg.Additional = ReadRecords(data, ref pos, header.ARCOUNT);
            return msg;
        }

        static List<DnsMessageResourceRecord> ReadRecords(byte[] data, ref int pos, int count)
        {
            var records = new List<DnsMessageResourceRecord>();
            for (int i = 0; i < count; i++)
            {
                var record = new DnsMessageResourceRecord { NAME = ReadName(data, ref pos) };
                record.TYPE = ReadUInt16(data, ref pos);
                record.CLASS = ReadUInt16(data, ref pos);
                record.TTL = (uint)(ReadUInt16(data, ref pos) << 16 | ReadUInt16(data, ref pos));
                record.RDLENGTH = ReadUInt16(data, ref pos);
                if (pos + record.RDLENGTH > data.Length)
                {
                    throw new FormatException("RDATA runs past the end of the reply");
                }

                int rdataPos = pos;
                switch (record.TYPE)
                {
                    case 1:
                    case 28:
                        record.RDATA = new IPAddress(data.Skip(pos).Take(record.RDLENGTH).ToArray()).ToString();
                        break;
                    case 2:
                    case 5:
                    case 12:
                        record.RDATA = ReadName(data, ref rdataPos);
                        break;
                    default:
                        record.RDATA = BitConverter.ToString(data, pos, record.RDLENGTH);
                        break;
                }
                pos += record.RDLENGTH;
                records.Add(record);
            }
            return records;
        }

        /// <summary>
        /// Reads a name of labels, following compression pointers, which may only point back.
        /// </summary>
        static string ReadName(byte[] data, ref int pos)
        {
            var labels = new List<string>();
            int p = pos;
            bool jumped = false;
            while (data[p] != 0)
            {
                if ((data[p] & 0xC0) == 0xC0)
                {
                    int target = (data[p] & 0x3F) << 8 | data[p + 1];
                    if (target >= p)
                    {
                        throw new FormatException("name pointer does not point back");
                    }
                    if (!jumped)
                    {
                        pos = p + 2;
                        jumped = true;
                    }
                    p = target;
                    continue;
                }
                labels.Add(Encoding.ASCII.GetString(data, p + 1, data[p]));
                p += data[p] + 1;
            }
            if (!jumped)
            {
                pos = p + 1;
            }
            return string.Join(".", labels);
        }

        static ushort ReadUInt16(byte[] data, ref int pos)
        {
            pos += 2;
            return (ushort)(data[pos - 2] << 8 | data[pos - 1]);
        }
    }
}
