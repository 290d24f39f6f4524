/*
 * Rebuilds the latest release file by differential download. It fetches gzip-compressed JSON
 * blockmaps for the installed version and the latest version, compares their block checksums and
 * plans a list of COPY and DOWNLOAD operations over the file. The plan is checked against the size
 * in latestInfo and then handed to MultipleRangeDownloader, which takes unchanged ranges from the
 * installed file and changed ranges from the server. Output is written through a DigestStream
 * holding the expected SHA-512. Failures checked along the way are logged and returned as false.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Splat;

namespace Squirrel.blockmap;

internal class BlockmapUpdater : IEnableLogger
{
    /// <summary>
    /// Release metadata for the target version. Its Path, Version, Sha512 and first file size drive
    /// the URLs, the file paths and verification.
    /// </summary>
    private LatestInfo latestInfo;
    /// <summary>
    /// Joined directly to latestInfo.Path with no separator, so any separator must already be part
    /// of it.
    /// </summary>
    private string baseUrl;
    /// <summary>
    /// Version of the installed file. It is put in place of latestInfo.Version to derive the old
    /// file's name and its blockmap URL.
    /// </summary>
    private string currentVersion;
    private HttpHelper httpHelper;
    /// <summary>
    /// Directory that holds the installed file and receives the new one.
    /// </summary>
    private string squirrelDir;

    /// <summary>
    /// Stores the inputs and creates its own HttpHelper, whose HttpClient is later passed to the
    /// range downloader as well.
    /// </summary>
    public BlockmapUpdater(LatestInfo latestInfo, string baseUrl, string currentVersion, string targetDir)
    {
        this.latestInfo = latestInfo;
        this.baseUrl = baseUrl;
        this.currentVersion = currentVersion;
        this.httpHelper = new HttpHelper();
        this.squirrelDir = targetDir;

        this.Log().Info($"squirrelDir={this.squirrelDir}");

    }

    /// <summary>
    /// Returns true only when the new file was rebuilt and its digest passed. Both blockmaps are
    /// HEAD-checked first, so a missing one fails before any body is fetched.
    /// </summary>
    public async Task<bool> DownloadDifferentialAsync()
    {
        List<string> blockmapList = createBlockmapFiles();
        foreach (var blockmap in blockmapList)
        {
            var exist = await httpHelper.CheckFileExistAsync(blockmap);
            if (!exist)
            {
                this.Log().Error($"blockmap file not exist, url={blockmap}");
                return false;
            }
        }

        // List order follows createBlockmapFiles, old first and new second. A blockmap that fails
        // to download or decompress is dropped, so the list then holds fewer than two entries and
        // the count check below rejects it.
        var blockmapDataList = new List<BlockMap>();
        foreach (var blockmap in blockmapList)
        {
            byte[] blockmapData = await httpHelper.GetByteArrayAsync(blockmap);

            if (blockmapData == null)
            {
                this.Log().Error("fileData is null");
                continue;
            }

            // The format is only logged; the data is always treated as gzip, and a payload that does
            // not decompress is skipped like a failed fetch.
            var format = DetectDataFormat(blockmapData);
            this.Log().Info("Check blockmap data format: " + format);

            var blockmapJson = ExtractGzipToString(blockmapData);
            if (blockmapJson == null)
            {
                continue;
            }

            var blockMapData = JsonConvert.DeserializeObject<BlockMap>(blockmapJson);
            blockmapDataList.Add(blockMapData);
        }

        if (blockmapDataList.Count < 2)
        {
            this.Log().Error($"blockmapDataList count is {blockmapDataList.Count}, expected at least 2 elements");
            return false;
        }

        // Index 0 is the installed version's map and index 1 the latest, matching the URL order.
        return await doDownloadBlockmap(blockmapDataList[0], blockmapDataList[1]);
    }

    /// <summary>
    /// Requires both maps to be non-null and of the same format version, then plans, checks and
    /// executes the rebuild.
    /// </summary>
    private async Task<bool> doDownloadBlockmap(BlockMap oldBlockMap, BlockMap newBlockMap)
    {
        if (oldBlockMap == null || newBlockMap == null)
        {
            this.Log().Error("oldBlockMap or newBlockMap is null");
            return false;
        }

        if (oldBlockMap.Version != newBlockMap.Version)
        {
            this.Log().Error("oldBlockMap.Version != newBlockMap.Version");
            return false;
        }

        var operations = computeOperations(oldBlockMap, newBlockMap);

        // verify the expected length and actual length
        long downloadSize = 0;
        long copySize = 0;

        foreach (var operation in operations)
        {
            // Ranges are half-open, so end minus start is the byte count. COPY ranges are in
            // old-file coordinates and DOWNLOAD ranges in new-file coordinates. Each block of the
            // new file adds its size to exactly one of the two sums, so together they must equal
            // the new file size.
            var downloadLength = operation.end - operation.start;
            if (operation.kind == OperationKind.DOWNLOAD)
            {
                downloadSize = downloadSize + downloadLength;
            }
            else
            {
                copySize = copySize + downloadLength;
            }
        }

        // Only the first entry of latestInfo.Files is checked, matching computeOperations, which
        // plans only the first file of the new blockmap.
        var newSize = latestInfo.Files[0].Size;
        this.Log().Info($"-----downloadSize={downloadSize}");
        this.Log().Info($"-----copySize={copySize}");
        this.Log().Info($"-----newSize={newSize}");
        if (downloadSize + copySize != newSize)
        {
            this.Log().Error("downloadSize + copySize != newSize");
            return false;
        }

        // DOWNLOAD ranges are fetched from the latest file's URL. It is built like its blockmap
        // URL, without the suffix.
        var multipleRangeDownloader = new MultipleRangeDownloader(httpHelper.GetHttpClient(),
            this.baseUrl + latestInfo.Path, null);

        // Every occurrence of the latest version string in Path is replaced. For example, Path
        // app-2.0.0.exe with Version 2.0.0 and currentVersion 1.9.0 gives app-1.9.0.exe.
        string oldFileName = latestInfo.Path.Replace(latestInfo.Version, currentVersion);
        string oldFilePath = Path.Combine(this.squirrelDir, oldFileName);
        this.Log().Info($"oldFilePath={oldFilePath}");

        var newFilePath = Path.Combine(this.squirrelDir, latestInfo.Path);
        this.Log().Info($"newFilePath={newFilePath}");
        // FileMode.Create replaces any file already at newFilePath.
        using (var outputStream = new FileStream(newFilePath, FileMode.Create, FileAccess.Write))
        {
            using (var oldFileStream = new FileStream(oldFilePath, FileMode.Open, FileAccess.Read))
            {
                // digestStream wraps outputStream and is given latestInfo.Sha512 as the expected
                // base64 SHA-512. The operations are written into it.
                using (var digestStream =
                    new DigestStream(outputStream, latestInfo.Sha512, "SHA512", "base64"))
                {
                    try
                    {
                        await multipleRangeDownloader.ExecuteTasksAsync(operations, digestStream, oldFileStream);
                        // Exceptions from either the range execution or Validate end in false.
                        // IsValidated is checked afterwards as a second gate.
                        digestStream.Validate();
                    }
                    catch (Exception ex)
                    {
                        this.Log().Error("multiple downloader download file or validate digest stream failed, error=" + ex.Message);
                        return false;
                    }

                    if (!digestStream.IsValidated)
                    {
                        this.Log().Error("digest stream is not validated");
                        return false;
                    }

                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Walks the new file's blocks in order and emits operations. A block whose checksum and size
    /// match a block in the old file becomes a COPY of that old range; any other block becomes a
    /// DOWNLOAD of its own range in the new file. Neighbouring blocks of the same kind merge when
    /// the block starts exactly where the current operation ends. Example: new blocks A, X, B of
    /// 100 bytes each, with old blocks A at 0 and B at 100, give COPY 0-100, DOWNLOAD 100-200, COPY
    /// 100-200.
    /// </summary>
    private List<Operation> computeOperations(BlockMap oldBlockMap, BlockMap newBlockMap)
    {
        var oldFileMap = buildBlockFileMap(oldBlockMap.Files);
        var newFileMap = buildBlockFileMap(newBlockMap.Files);

        Operation currentOperation = null;
        
        // only challenge one file
        var file1 = newBlockMap.Files[0];

        var operations = new List<Operation>();

        var name = file1.Name;
        var oldFile = oldFileMap[name];
        if (oldFile == null)
        {
            throw new Exception("no file " + name + " in old blockmap");
        }

        var newFile = newFileMap[name];

        int changedBlockCount = 0;
        // Old offsets start at the old file's own Offset and new offsets at file1.Offset, so each
        // side is measured in its own file's coordinates.
        var checksumMapResult = BuildChecksumMap(oldFile, oldFile.Offset);
        var offset = file1.Offset;

        for (int index = 0; index < newFile.Checksums.Length; index++)
        {
            long size = newFile.Sizes[index];
            string checksum = newFile.Checksums[index];
            long? oldOffset = null;
            // A checksum hit is used only when the recorded size matches too. Otherwise the block
            // is counted as changed and downloaded.
            if (checksumMapResult.ChecksumToOffset.TryGetValue(checksum, out long resultOffset))
            {
                oldOffset = resultOffset;
                if (oldOffset.HasValue && checksumMapResult.ChecksumToSize.TryGetValue(checksum, out long oldSize))
                {
                    if (oldSize != size)
                    {
                        this.Log().Warn($"Checksum (\"{checksum}\") matches, but size differs " +
                                 $"(old: {oldSize}, new: {size})");
                        oldOffset = null;
                    }
                }
            }

            if (!oldOffset.HasValue)
            {
                changedBlockCount++;
                // Merges only with the most recent operation, and only if it is a DOWNLOAD that
                // ends at this block's new-file offset.
                if (currentOperation != null && currentOperation.kind == OperationKind.DOWNLOAD &&
                    currentOperation.end == offset)
                {
                    currentOperation.end += size;
                }
                else
                {
                    currentOperation = new Operation()
                    {
                        kind = OperationKind.DOWNLOAD,
                        start = offset,
                        end = offset + size,
                    };

                    ValidateAndAdd(currentOperation, operations, checksum, index);
                }
            }
            else
            {
                var oldOffset1 = oldOffset.Value;
                // A COPY extends only when this block's old offset continues the last copied
                // range. Blocks that lie apart in the old file start a new COPY.
                if (currentOperation != null && currentOperation.kind == OperationKind.COPY &&
                    currentOperation.end == oldOffset1)
                {
                    currentOperation.end += size;
                }
                else
                {
                    currentOperation = new Operation()
                    {
                        kind = OperationKind.COPY,
                        start = oldOffset1,
                        end = oldOffset1 + size,
                    };

                    ValidateAndAdd(currentOperation, operations, checksum, index);
                }
            }

            // offset advances for every block, copied or downloaded, so a DOWNLOAD always starts
            // at the block's position in the new file.
            offset += size;
        }

        if (changedBlockCount > 0)
        {
            // For a file named file the name is left out, giving for example "File has 3 changed
            // blocks".
            this.Log()
                .Info($"File{(name == "file" ? "" : $" {name}")} has {changedBlockCount} changed blocks");
        }

        return operations;
    }

    /// <summary>
    /// Appends the operation. Only when the environment variable is exactly "true" does it first
    /// reject an operation of the same kind whose start lies strictly inside the previous
    /// operation's range. The message then gives absolute bounds, and bounds relative to the
    /// smallest of the four: 100-200 and 150-250 also print as 0-100 and 50-150.
    /// </summary>
    private static void ValidateAndAdd(Operation operation, List<Operation> operations, string checksum,
        int index)
    {
        if (Environment.GetEnvironmentVariable("DIFFERENTIAL_DOWNLOAD_PLAN_BUILDER_VALIDATE_RANGES") ==
            "true")
        {
            int operationCount = operations.Count;
            if (operationCount > 0)
            {
                var lastOperation = operations[operationCount - 1];
                if (lastOperation.kind == operation.kind && operation.start < lastOperation.end &&
                    operation.start > lastOperation.start)
                {
                    var minimal = Math.Min(
                        Math.Min(lastOperation.start, lastOperation.end),
                        Math.Min(operation.start, operation.end));
                    throw new InvalidOperationException($"operation (block index: {index}, checksum: {checksum}, " +
                                                        $"kind: {operation.kind}) overlaps previous operation (checksum: {checksum}):\nabs: " +
                                                        $"{lastOperation.start} until {lastOperation.end} and " +
                                                        $"{operation.start} until {operation.end}\nrel: " +
                                                        $"{lastOperation.start - minimal} until " +
                                                        $"{lastOperation.end - minimal} and " +
                                                        $"{operation.start - minimal} until " +
                                                        $"{operation.end - minimal}");
                }
            }
        }

        operations.Add(operation);
    }

    /// <summary>
    /// Two lookups keyed by block checksum: the offset of the checksum's first occurrence in the
    /// old file, and the size of that block.
    /// </summary>
    public class ChecksumMapResult
    {
        public Dictionary<string, long> ChecksumToOffset { get; set; }
        public Dictionary<string, long> ChecksumToSize { get; set; }
    }

    /// <summary>
    /// Walks the blocks and adds up offsets from fileOffset. For example, sizes 10, 20 and 30
    /// starting at offset 0 map to offsets 0, 10 and 30.
    /// </summary>
    private ChecksumMapResult BuildChecksumMap(BlockMapFile file, long fileOffset)
    {
        var checksumToOffset = new Dictionary<string, long>();
        var checksumToSize = new Dictionary<string, long>();

        long offset = fileOffset;
        for (int i = 0, count = file.Checksums.Length; i < count; i++)
        {
            string checksum = file.Checksums[i];
            long size = file.Sizes[i];

            // On a duplicate checksum the first occurrence is kept. The offset still advances past
            // the duplicate, so later blocks keep correct positions.
            if (checksumToSize.TryGetValue(checksum, out long previousSize))
            {
                var sizeDifference = previousSize == size ? "(same size)" : $"(size: {previousSize}, this size: {size})";
                this.Log().Info(
                    checksum +
                    $" duplicated in blockmap {sizeDifference}, it doesn't lead to broken differential downloader, just corresponding block will be skipped)");
            }
            else
            {
                checksumToOffset[checksum] = offset;
                checksumToSize[checksum] = size;
            }

            offset += size;
        }

        return new ChecksumMapResult()
        {
            ChecksumToOffset = checksumToOffset,
            ChecksumToSize = checksumToSize,
        };
    }

    /// <summary>
    /// Indexes files by name. When two files share a name, the later entry wins.
    /// </summary>
    private Dictionary<string, BlockMapFile> buildBlockFileMap(BlockMapFile[] list)
    {
        var blockFileMap = new Dictionary<string, BlockMapFile>();
        foreach (var file in list)
        {
            blockFileMap[file.Name] = file;
        }

        return blockFileMap;
    }

    /// <summary>
    /// Returns the old URL first and the new URL second, and callers rely on that order. The old
    /// URL replaces every occurrence of the latest version in the full URL, base included.
    /// </summary>
    private List<String> createBlockmapFiles()
    {
        var newBlockMapUrl = this.baseUrl + latestInfo.Path + ".blockmap";
        var oldBlockMapUrl =
            newBlockMapUrl.Replace(latestInfo.Version, currentVersion);
        this.Log().Info($"newBlockMapUrl={newBlockMapUrl}");
        this.Log().Info($"oldBlockMapUrl={oldBlockMapUrl}");
        return new List<String>() { oldBlockMapUrl, newBlockMapUrl };
    }

    /// <summary>
    /// Decompresses gzip bytes and decodes them as UTF-8. Null input, invalid gzip data or an I/O
    /// error give null; other exception types propagate.
    /// </summary>
    private string ExtractGzipToString(byte[] gzipData)
    {
        if (gzipData == null)
        {
            this.Log().Error("gzipData is null");
            return null;
        }

        try
        {
            using (var compressedStream = new MemoryStream(gzipData))
            using (var gzipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
            using (var decompressedStream = new MemoryStream())
            {
                gzipStream.CopyTo(decompressedStream);
                return System.Text.Encoding.UTF8.GetString(decompressedStream.ToArray());
            }
        }
        catch (Exception ex) when (ex is InvalidDataException || ex is IOException)
        {
            this.Log().Error("ZIP format is invalid: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Classifies data by its leading bytes, for the log only. Fewer than four bytes gives Unknown.
    /// Data that matches no signature and does not start with a brace is reported as Text.
    /// </summary>
    private string DetectDataFormat(byte[] data)
    {
        if (data == null || data.Length < 4)
        {
            return "Unknown";
        }

        if (data[0] == 0x50 && data[1] == 0x4B && (data[2] == 0x03 || data[2] == 0x05))
        {
            return "ZIP";
        }

        if (data[0] == 0x1F && data[1] == 0x8B)
        {
            return "GZip";
        }

        if (data[0] == '{')
        {
            return "JSON";
        }

        return "Text";
    }


}
