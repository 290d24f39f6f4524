// Stand-in for the public DNS-over-HTTPS servers that ElvoLio.DnsHelper asks (RFC 8484, GET ?dns=
// in the DNS wire format). It answers from a zone file of lines "name A address" and
// "name CNAME target". Usage: DohServer.exe http://127.0.0.1:8053/ zone.txt
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace DohServer
{
    public class DohServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly List<string[]> zone;

        public DohServer(string prefix, string zoneFile)
        {
            zone = File.ReadAllLines(zoneFile)
                .Select(line => line.ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length == 3)
                .ToList();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        static void Main(string[] args)
        {
            using (new DohServer(args[0], args[1]))
            {
                Console.WriteLine("DoH stand-in listening on " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                var dns = context.Request.QueryString["dns"];
                if (dns == null)
                {
                    context.Response.StatusCode = 400;
                }
                else
                {
                    dns = dns.Replace('-', '+').Replace('_', '/');
                    var reply = Answer(Convert.FromBase64String(dns.PadRight((dns.Length + 3) / 4 * 4, '=')));
                    context.Response.ContentType = "application/dns-message";
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// The query's header and question, then the CNAME of the name, if any, and the A records of
        /// the name it leads to; names are pointers to the question or to the CNAME's target.
        /// </summary>
        byte[] Answer(byte[] query)
        {
            int end = 12;
            var labels = new List<string>();
            while (query[end] != 0)
            {
                labels.Add(Encoding.ASCII.GetString(query, end + 1, query[end]));
                end += query[end] + 1;
            }
            end += 5;
            var name = string.Join(".", labels).ToLowerInvariant();
            int qtype = query[end - 4] << 8 | query[end - 3];

            var reply = new List<byte>(query.Take(end));
            int count = 0;
            void Add(int namePointer, int type, byte[] rdata)
            {
                reply.AddRange(new byte[] { (byte)(0xC0 | namePointer >> 8), (byte)namePointer, 0, (byte)type, 0, 1, 0, 0, 0, 60 });
                reply.AddRange(new byte[] { (byte)(rdata.Length >> 8), (byte)rdata.Length });
                reply.AddRange(rdata);
                count++;
            }

            int pointer = 12;
            var target = name;
            var cname = zone.FirstOrDefault(r => r[0] == name && r[1] == "cname");
            if (cname != null)
            {
                target = cname[2].TrimEnd('.');
                Add(12, 5, EncodeName(target));
                pointer = reply.Count - EncodeName(target).Length;
            }
            if (qtype == 1)
            {
                foreach (var record in zone.Where(r => r[0] == target && r[1] == "a"))
                {
                    Add(pointer, 1, IPAddress.Parse(record[2]).GetAddressBytes());
                }
            }

            reply[2] = (byte)(0x80 | query[2] & 0x01);
            reply[3] = (byte)(zone.Any(r => r[0] == name) ? 0x80 : 0x83);
            reply[6] = (byte)(count >> 8);
            reply[7] = (byte)count;
            for (int i = 8; i < 12; i++)
            {
                reply[i] = 0;
            }
            return reply.ToArray();
        }

        static byte[] EncodeName(string name)
        {
            var bytes = new List<byte>();
            foreach (var label in name.Split('.'))
            {
                bytes.Add((byte)label.Length);
                bytes.AddRange(Encoding.ASCII.GetBytes(label));
            }
            bytes.Add(0);
            return bytes.ToArray();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
