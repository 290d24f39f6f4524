/*
 * Resolves a host name to address strings over DNS-over-HTTPS and tries each configured server in
 * turn. GetDoHTypeAIPs asks DnsResolvers.ResolverDoH for a DnsMessage and keeps the type-1 answers
 * whose RDATA parses as an IP address. It stops at the first server that yields any. Failures are
 * logged through Splat, and the next server is tried.
 */
using System;
using System.Collections.Generic;
using Splat;

namespace ElvoLio
{
    class DnsHelper : Splat.IEnableLogger
    {
        /// <summary>
        /// Servers are queried in array order, so earlier entries take precedence: the loop returns
        /// as soon as one of them yields an address.
        /// </summary>
        internal static string[] DOH_SERVER_URLS = { "https://dns.alidns.com/dns-query", "https://doh.pub/dns-query" };

        public List<string> GetDoHTypeAIPs(string host)
        {
            List<string> list = new List<string>();
            foreach (var url in DOH_SERVER_URLS)
            {
                try
                {
                    var msg = DnsResolvers.ResolverDoH(host, url, true);
                    if (msg != null && msg.Answer != null && msg.Answer.Count > 0)
                    {
                        this.Log().Info("host:{0} doh:{1} response:{2}", host, url, msg.ToString());
                        // Type 1 is the DNS A record, so other answer types in the same response,
                        // such as CNAME records, are ignored.
                        var typeAAnswers = msg.Answer.FindAll(item => item.TYPE == 1);
                        if (typeAAnswers != null && typeAAnswers.Count > 0)
                        {
                            foreach (var answer in typeAAnswers)
                            {
                                if (answer != null && !string.IsNullOrEmpty(answer.RDATA))
                                {
                                    try
                                    {
                                        if (System.Net.IPAddress.TryParse(answer.RDATA, out var _))
                                        {
                                            list.Add(answer.RDATA);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        this.Log().Warn("host:{0} doh:{1} parse failed:{2}", host, url, ex.Message);
                                    }
                                }

                            }
                            // The list is shared across servers. A server whose answers all fail
                            // to parse leaves it empty, so the loop moves on, and if every server
                            // fails the empty list is returned.
                            if (list.Count > 0)
                            {
                                return list;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.Log().Warn("host:{0} doh:{1} query failed:{2}", host, url, ex.Message);
                }
            }
            return list;
        }
    }
}
