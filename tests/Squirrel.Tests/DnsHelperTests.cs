using System;
using System.IO;
using ElvoLio;
using Xunit;

public class DnsHelperTests : IDisposable
{
    readonly string zoneFile = Path.GetTempFileName();
    readonly DohServer.DohServer server;

    public DnsHelperTests()
    {
        File.WriteAllLines(zoneFile, new[]
        {
            "two.example.test A 192.0.2.2",
            "two.example.test A 192.0.2.1",
            "www.example.test CNAME cdn.example.test",
            "cdn.example.test A 192.0.2.9",
        });
        var prefix = $"http://127.0.0.1:{RangeFileServer.FreePort()}/";
        server = new DohServer.DohServer(prefix, zoneFile);
        // Nothing listens on the first server, so each lookup fails over to the stand-in.
        DnsHelper.DOH_SERVER_URLS = new[] { $"http://127.0.0.1:{RangeFileServer.FreePort()}/dns-query", prefix + "dns-query" };
    }

    [Fact]
    public void TwoARecordsComeInZoneOrderFromTheServerThatAnswers()
    {
        Assert.Equal(new[] { "192.0.2.2", "192.0.2.1" }, new DnsHelper().GetDoHTypeAIPs("two.example.test"));
    }

    [Fact]
    public void CnameNameGivesOnlyTheAddresses()
    {
        Assert.Equal(new[] { "192.0.2.9" }, new DnsHelper().GetDoHTypeAIPs("www.example.test"));
    }

    [Fact]
    public void UnknownNameGivesAnEmptyList()
    {
        Assert.Empty(new DnsHelper().GetDoHTypeAIPs("none.example.test"));
    }

    public void Dispose()
    {
        server.Dispose();
        File.Delete(zoneFile);
    }
}
