/*
 * Declares data-only shapes for a DNS-over-HTTPS response: a status code, header flags as
 * booleans, and arrays of questions and answers, where each answer carries its record payload in
 * the string data. None of these classes has behaviour of its own.
 */
namespace ElvoLio
{
    class DoHResponse
    {
        public int Status { get; set; }
        public bool TC { get; set; }
        public bool RD { get; set; }
        public bool RA { get; set; }
        public bool AD { get; set; }
        public bool CD { get; set; }
        public DoHQuestion[] Question { get; set; }
        public DoHAnswer[] Answer { get; set; }
    }

    class DoHQuestion
    {
        public string name { get; set; }
        public int type { get; set; }
    }

    class DoHAnswer
    {
        public string name { get; set; }
        public int type { get; set; }
        public int TTL { get; set; }
        public string data { get; set; }
    }
}
