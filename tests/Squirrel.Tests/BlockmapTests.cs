using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Squirrel.blockmap;
using Xunit;

public class BlockmapTests : IDisposable
{
    const int BlockSize = 4096;
    readonly string releaseDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    readonly string appDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    readonly RangeFileServer server;

    public BlockmapTests()
    {
        server = new RangeFileServer(releaseDir);
    }

    /// <summary>
    /// Writes App-1.1.0.nupkg to the app folder, and App-1.2.0.nupkg with the given blocks changed
    /// and both blockmaps to the release folder.
    /// </summary>
    LatestInfo MakeRelease(params int[] changedBlocks)
    {
        var random = new Random(7);
        var oldFile = new byte[BlockSize * 20 + 100];
        random.NextBytes(oldFile);
        var newFile = (byte[])oldFile.Clone();
        foreach (var block in changedBlocks)
        {
            var bytes = new byte[BlockSize];
            random.NextBytes(bytes);
            Array.Copy(bytes, 0, newFile, block * BlockSize, BlockSize);
        }

        File.WriteAllBytes(Path.Combine(appDir, "App-1.1.0.nupkg"), oldFile);
        File.WriteAllBytes(Path.Combine(releaseDir, "App-1.2.0.nupkg"), newFile);
        WriteBlockmap("App-1.1.0.nupkg.blockmap", oldFile);
        WriteBlockmap("App-1.2.0.nupkg.blockmap", newFile);
        using var sha512 = SHA512.Create();
        return new LatestInfo
        {
            Version = "1.2.0",
            Path = "App-1.2.0.nupkg",
            Sha512 = Convert.ToBase64String(sha512.ComputeHash(newFile)),
            Files = new[] { new FilesInfo { Size = newFile.Length } },
        };
    }

    void WriteBlockmap(string name, byte[] data)
    {
        var blocks = Enumerable.Range(0, (data.Length + BlockSize - 1) / BlockSize)
            .Select(i => data.Skip(i * BlockSize).Take(BlockSize).ToArray()).ToList();
        using var sha256 = SHA256.Create();
        var json = JsonConvert.SerializeObject(new
        {
            version = "2",
            files = new[]
            {
                new
                {
                    name = "file",
                    offset = 0,
                    checksums = blocks.Select(b => Convert.ToBase64String(sha256.ComputeHash(b))),
                    sizes = blocks.Select(b => b.Length),
                },
            },
        });
        using var gzip = new GZipStream(File.Create(Path.Combine(releaseDir, name)), CompressionMode.Compress);
        var bytes = Encoding.UTF8.GetBytes(json);
        gzip.Write(bytes, 0, bytes.Length);
    }

    Task<bool> Update(LatestInfo latest)
    {
        return new BlockmapUpdater(latest, server.BaseUrl, "1.1.0", appDir).DownloadDifferentialAsync();
    }

    byte[] Released(string dir) => File.ReadAllBytes(Path.Combine(dir, "App-1.2.0.nupkg"));

    [Fact]
    public async Task ChangedBlocksAreDownloadedInOneRequestAndTheRestCopied()
    {
        Assert.True(await Update(MakeRelease(2, 3, 9, 15)));
        Assert.Equal(Released(releaseDir), Released(appDir));
        Assert.Equal(new[] { "bytes=8192-16383, 36864-40959, 61440-65535" }, server.Ranges);
    }

    [Fact]
    public async Task OneChangedBlockIsFetchedAsASingleRange()
    {
        Assert.True(await Update(MakeRelease(5)));
        Assert.Equal(Released(releaseDir), Released(appDir));
        Assert.Equal(new[] { "bytes=20480-24575" }, server.Ranges);
    }

    [Fact]
    public async Task WrongSha512GivesFalse()
    {
        var latest = MakeRelease(5);
        latest.Sha512 = Convert.ToBase64String(new byte[64]);
        Assert.False(await Update(latest));
    }

    [Fact]
    public async Task MissingOldBlockmapGivesFalse()
    {
        var latest = MakeRelease(5);
        File.Delete(Path.Combine(releaseDir, "App-1.1.0.nupkg.blockmap"));
        Assert.False(await Update(latest));
    }

    [Fact]
    public async Task ServerIgnoringRangeGivesFalse()
    {
        server.IgnoreRange = true;
        Assert.False(await Update(MakeRelease(2, 9)));
    }

    [Fact]
    public void DataSplitterWritesThePlanWhateverTheChunkSizes()
    {
        var oldFile = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
        var newFile = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
        var tasks = new List<Operation>
        {
            new Operation { kind = OperationKind.COPY, start = 0, end = 100 },
            new Operation { kind = OperationKind.DOWNLOAD, start = 100, end = 200 },
            new Operation { kind = OperationKind.COPY, start = 200, end = 300 },
            new Operation { kind = OperationKind.DOWNLOAD, start = 300, end = 400 },
            new Operation { kind = OperationKind.COPY, start = 400, end = 1000 },
        };
        var expected = tasks.SelectMany(t => (t.kind == OperationKind.COPY ? oldFile : newFile)
            .Skip((int)t.start).Take((int)(t.end - t.start))).ToArray();
        var body = Encoding.ASCII.GetBytes("\r\n--B\r\nContent-Range: bytes 100-199/1000\r\n\r\n")
            .Concat(newFile.Skip(100).Take(100))
            .Concat(Encoding.ASCII.GetBytes("\r\n--B\r\nContent-Range: bytes 300-399/1000\r\n\r\n"))
            .Concat(newFile.Skip(300).Take(100))
            .Concat(Encoding.ASCII.GetBytes("\r\n--B--\r\n")).ToArray();
        var oldPath = Path.Combine(appDir, "old");
        File.WriteAllBytes(oldPath, oldFile);

        for (int chunkSize = 1; chunkSize <= body.Length; chunkSize++)
        {
            using var oldStream = new FileStream(oldPath, FileMode.Open, FileAccess.Read);
            var output = new MemoryStream();
            var partList = new PartListDataTask { Start = 0, End = tasks.Count, Tasks = tasks, OldFileStream = oldStream };
            var splitter = new DataSplitter(output, partList, new Dictionary<int, int> { [0] = 1, [1] = 3 }, "B",
                new List<long> { 100, 100 });
            for (int i = 0; i < body.Length; i += chunkSize)
            {
                splitter.Write(body.Skip(i).Take(chunkSize).ToArray(), 0, Math.Min(chunkSize, body.Length - i));
            }
            Assert.True(expected.SequenceEqual(output.ToArray()), $"chunk size {chunkSize}");
        }
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(releaseDir, true);
        Directory.Delete(appDir, true);
    }
}
