/*
 * Write-only stream that receives the body of a multipart byte-range response and rebuilds one
 * section of the target file from it. Each part maps through partIndexToTaskIndex to a DOWNLOAD
 * task in options.Tasks. Before a part's data is written, the COPY tasks since the previous part
 * are filled from OldFileStream, so output follows task order. Parts, headers and delimiters may
 * be split across writes, so HandleDataAsync carries state between calls: delimiter bytes to skip,
 * part bytes still due, and header bytes seen so far. Each part's written length is checked
 * against partIndexToLength.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Splat;

namespace Squirrel.blockmap;

/// <summary>
/// Init expects a new part. Header means a header block was cut off at the end of a write. Body
/// means the headers were completed at the start of a write and the part's data follows.
/// </summary>
internal enum ReadState
{
    Init,
    Header,
    Body,
}

/// <summary>
/// Start and End bound the range of Tasks this splitter covers. OldFileStream is the source for its
/// COPY tasks.
/// </summary>
internal class PartListDataTask
{
    public int Start { get; set; }
    public int End { get; set; }
    public List<Operation> Tasks { get; set; }


    public FileStream OldFileStream { get; set; }
}

internal class DataSplitter : Stream, IEnableLogger
{
    /// <summary>
    /// The blank line that ends a part's header block.
    /// </summary>
    private static readonly byte[] DOUBLE_CRLF_BYTES = System.Text.Encoding.ASCII.GetBytes(DOUBLE_CRLF);

    private readonly Stream _outputStream;
    private readonly PartListDataTask _options;
    private int _partIndex = -1; // Start from -1 like Javascript, because we increment at the beginning of the loop

    /// <summary>
    /// Maps each part number in the response to the index in Tasks of the DOWNLOAD operation that
    /// part carries.
    /// </summary>
    private readonly Dictionary<int, int> _partIndexToTaskIndex;
    /// <summary>
    /// Expected byte length of each part. Its count is the number of parts, which defines
    /// IsFinished.
    /// </summary>
    private readonly List<long> _partIndexToLength;
    /// <summary>
    /// Delimiter bytes between the end of one part's data and the next part's headers: the boundary
    /// length plus four.
    /// </summary>
    private readonly int _boundaryLength;
    public long DownloadedBytes { get; private set; }
    public long CopiedBytes { get; private set; }
    public long TotalWrittenBytes => DownloadedBytes + CopiedBytes;

    private byte[] _headerListBuffer;
    private ReadState _readState;
    /// <summary>
    /// Counts delimiter bytes still to skip at the start of the next write, while
    /// _remainingPartDataCount counts bytes of the current part not yet received. HandleDataAsync
    /// throws if both are nonzero when a write begins.
    /// </summary>
    private int _ignoreByteCount;
    private int _remainingPartDataCount;
    /// <summary>
    /// Bytes written for the current part. OnPartEnd checks this against the part's expected
    /// length.
    /// </summary>
    private int _actualPartLength;

    public DataSplitter(Stream outputStream, PartListDataTask options, Dictionary<int, int> partIndexToTaskIndex,
        string boundary,
        List<long> partIndexToLength)
    {
        _outputStream = outputStream;
        _options = options;
        _partIndexToTaskIndex = partIndexToTaskIndex;
        _partIndexToLength = partIndexToLength;
        _boundaryLength = boundary.Length + 4;
        // The first delimiter to skip is two bytes shorter than the later ones.
        _ignoreByteCount = _boundaryLength - 2;
    }

    private const string DOUBLE_CRLF = "\r\n\r\n";

    /// <summary>
    /// True once the part counter has moved one past the last part.
    /// </summary>
    public bool IsFinished => _partIndex == _partIndexToLength.Count;

    /// <summary>
    /// After the last part, any further bytes are logged and dropped.
    /// </summary>
    public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        if (IsFinished)
        {
            this.Log().Warn($"Trailing ignored data: {count} bytes");
            return;
        }

        await HandleDataAsync(buffer, offset, count, cancellationToken);
    }

    /// <summary>
    /// Consumes one write in stages. First it finishes skipping a delimiter, or writing the rest of
    /// a part, left over from the previous write. Then it completes a header block that was cut
    /// off. Then it loops over whole parts. Positions here are absolute indices in chunk that end
    /// at offset + count.
    /// </summary>
    private async Task HandleDataAsync(byte[] chunk, int offset, int count, CancellationToken cancellationToken)
    {
        int start = offset;

        if (_ignoreByteCount != 0 && _remainingPartDataCount != 0)
        {
            this.Log().Info($"_ignoreByteCount: {_ignoreByteCount}, _remainingPartDataCount: {_remainingPartDataCount}");
            throw new System.Exception("Internal error: ERR_DATA_SPLITTER_BYTE_COUNT_MISMATCH");
        }

        int toRead;
        if (_ignoreByteCount > 0)
        {
            int toIgnore = System.Math.Min(_ignoreByteCount, count);
            _ignoreByteCount -= toIgnore;
            start += toIgnore;
        }
        else if (_remainingPartDataCount > 0)
        {
            toRead = System.Math.Min(_remainingPartDataCount, count);
            _remainingPartDataCount -= toRead;
            await ProcessPartDataAsync(chunk, start, start + toRead, cancellationToken);
            start += toRead;
        }

        if (start == offset + count)
        {
            this.Log().Info("HandleDataAsync: start == offset + count");
            return;
        }

        // A header block cut off at the end of the last write is finished here. If its end is
        // still not in this write, the bytes are buffered and the write ends.
        if (_readState == ReadState.Header)
        {
            int headerListEnd = SearchHeaderListEnd(chunk, start, offset + count);
            if (headerListEnd == -1)
                return;
            start = headerListEnd;
            _readState = ReadState.Body;
            _headerListBuffer = null;
        }

        long end;
        do
        {
            if (_readState == ReadState.Body)
            {
                _readState = ReadState.Init;
            }
            else
            {
                // Opening a new part: fill the COPY tasks before its DOWNLOAD task. Example: Tasks
                // COPY, DOWNLOAD, COPY, COPY, DOWNLOAD with Start 0 and parts mapped to tasks 1
                // and 4. Part 0 copies task 0 and part 1 copies tasks 2 and 3. The index one past
                // the last part uses options.End to copy any trailing COPY tasks.
                _partIndex++;

                int? taskIndex;
                if (!_partIndexToTaskIndex.TryGetValue(_partIndex, out var taskIndexValue))
                {
                    if (IsFinished)
                    {
                        // this is expected: for some reason, there are bytes left after the last boundary.
                        taskIndex = _options.End;
                    }
                    else
                    {
                        throw new System.Exception("taskIndex is null: ERR_DATA_SPLITTER_TASK_INDEX_IS_NULL");
                    }
                }
                else
                {
                    taskIndex = taskIndexValue;
                }

                // The tasks to copy must lie after the previous part's task. A task index that
                // goes backwards throws.
                long prevTaskIndex = _partIndex == 0 ? _options.Start : _partIndexToTaskIndex[_partIndex - 1] + 1;
                if (prevTaskIndex < taskIndex)
                {
                    await CopyExistingDataAsync(prevTaskIndex, taskIndex.Value, cancellationToken);
                }
                else if (prevTaskIndex > taskIndex)
                {
                    throw new System.Exception("prevTaskIndex must be < taskIndex: ERR_DATA_SPLITTER_TASK_INDEX_ASSERT_FAILED");
                }

                // Past the last part there is no header or body, and only the final part's length
                // check remains.
                if (IsFinished)
                {
                    OnPartEnd();
                    return;
                }

                start = SearchHeaderListEnd(chunk, start, offset + count);
                if (start == -1)
                {
                    _readState = ReadState.Header;
                    return;
                }
            }

            // end may lie beyond this write. Only the bytes up to the write's end are written now,
            // and the rest is recorded in _remainingPartDataCount.
            long partLength = _partIndexToLength[_partIndex];
            end = start + partLength;

            toRead = System.Math.Min((int)end, offset + count);

            await ProcessPartStartedAsync(chunk, start, toRead, cancellationToken);
            _remainingPartDataCount = (int)(partLength - (toRead - start));
            if (_remainingPartDataCount > 0)
                return;

            // Skips the delimiter after the part to reach the next part's headers.
            start = (int)(end + _boundaryLength);
        } while (start < offset + count);

        // The part of the delimiter that lies beyond this write is skipped at the start of the
        // next write. For example, offset 0, count 1000, end 990 and a 40-byte delimiter leave 30
        // bytes to skip. A delimiter that ends exactly at the write's end gives 0.
        _ignoreByteCount = _boundaryLength - (count - ((int)end - offset));
    }

    /// <summary>
    /// Copies Tasks from index up to, but not including, end. Each of them must be a COPY.
    /// </summary>
    private async Task CopyExistingDataAsync(long index, long end, CancellationToken cancellationToken)
    {
        while (index < end)
        {
            Operation task = _options.Tasks[(int)index];
            if (task.kind != OperationKind.COPY)
            {
                throw new System.Exception("Task kind must be COPY");
            }
            await CopyDataAsync(task, _outputStream, _options.OldFileStream, cancellationToken);
            index++;
        }
    }

    /// <summary>
    /// Returns the index in chunk just after the blank line that ends a header block. Otherwise it
    /// buffers the searched bytes for the next write and returns -1. count is an end index, not a
    /// length.
    /// </summary>
    private int SearchHeaderListEnd(byte[] chunk, int readOffset, int count)
    {
        // The blank line may begin in the header bytes buffered from the previous chunk.
        if (_headerListBuffer != null)
        {
            // Looks for a blank line split across writes, using up to three buffered bytes and up
            // to three new ones. A buffer ending CR LF CR and a chunk starting with LF match at 0,
            // giving readOffset + 0 + 4 - 3 = readOffset + 1.
            int tail = System.Math.Min(DOUBLE_CRLF_BYTES.Length - 1, _headerListBuffer.Length);
            var seam = _headerListBuffer.Skip(_headerListBuffer.Length - tail)
                .Concat(chunk.Skip(readOffset).Take(System.Math.Min(DOUBLE_CRLF_BYTES.Length - 1, count - readOffset))).ToArray();
            int seamIndex = IndexOf(seam, 0, seam.Length, DOUBLE_CRLF_BYTES);
            if (seamIndex != -1)
            {
                return readOffset + seamIndex + DOUBLE_CRLF_BYTES.Length - tail;
            }
        }

        int doubleCrLfIndex = IndexOf(chunk, readOffset, count - readOffset, DOUBLE_CRLF_BYTES);
        if (doubleCrLfIndex != -1)
        {
            int headerListEnd = doubleCrLfIndex + DOUBLE_CRLF_BYTES.Length;
            return headerListEnd;
        }

        // No blank line yet: keep these bytes so the next write can complete a split pattern.
        int partialChunkLength = count - readOffset;
        if (_headerListBuffer == null)
        {
            _headerListBuffer = new byte[partialChunkLength];
            System.Array.Copy(chunk, readOffset, _headerListBuffer, 0, partialChunkLength);
        }
        else
        {
            var newBuffer = new byte[_headerListBuffer.Length + partialChunkLength];
            System.Array.Copy(_headerListBuffer, 0, newBuffer, 0, _headerListBuffer.Length);
            System.Array.Copy(chunk, readOffset, newBuffer, _headerListBuffer.Length, partialChunkLength);
            _headerListBuffer = newBuffer;
        }

        return -1;
    }

    /// <summary>
    /// Checks the part that just ended, at _partIndex - 1 because the counter has already moved on,
    /// then resets the count for the next part.
    /// </summary>
    private void OnPartEnd()
    {
        int expectedLength = (int)_partIndexToLength[_partIndex - 1];
        if (_actualPartLength != expectedLength)
        {
            this.Log().Info(
                $"OnPartEnd: Expected length: {expectedLength} differs from actual: {_actualPartLength}");
            throw new System.Exception(
                $"Expected length: {expectedLength} differs from actual: {_actualPartLength}: ERR_DATA_SPLITTER_LENGTH_MISMATCH");
        }

        _actualPartLength = 0;
    }

    /// <summary>
    /// Starting a part ends the previous one, so each part after the first triggers the length
    /// check of the part before it.
    /// </summary>
    private async Task ProcessPartStartedAsync(byte[] data, int start, int end, CancellationToken cancellationToken)
    {
        if (_partIndex != 0)
        {
            OnPartEnd();
        }

        await ProcessPartDataAsync(data, start, end, cancellationToken);
    }

    /// <summary>
    /// Counts the bytes toward the current part and the downloaded total, then writes them.
    /// </summary>
    private async Task ProcessPartDataAsync(byte[] data, int start, int end, CancellationToken cancellationToken)
    {
        int length = end - start;
        _actualPartLength += length;
        DownloadedBytes += length;
        await _outputStream.WriteAsync(data, start, end - start, cancellationToken);
    }

    /// <summary>
    /// Straightforward search for pattern in source, from startIndex over count bytes. Returns an
    /// absolute index, or -1, including when count is shorter than the pattern.
    /// </summary>
    private static int IndexOf(byte[] source, int startIndex, int count, byte[] pattern)
    {
        for (int i = startIndex; i <= startIndex + count - pattern.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < pattern.Length; j++)
            {
                if (source[i + j] != pattern[j])
                {
                    match = false;
                    break;
                }
            }

            if (match)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Seeks the old file to the task's start and copies end - start bytes in 8 KiB steps. If the
    /// old file ends first, it logs a warning and stops with fewer bytes copied.
    /// </summary>
    private async Task CopyDataAsync(Operation task, Stream outputStream, FileStream oldFileStream, CancellationToken cancellationToken)
    {
        oldFileStream.Position = task.start;

        byte[] buffer = new byte[8192];
        long remaining = task.end - task.start;

        while (remaining > 0)
        {
            int read = await oldFileStream.ReadAsync(buffer, 0, (int)System.Math.Min(buffer.Length, remaining), cancellationToken);
            if (read == 0)
            {
                this.Log().Warn($"CopyDataAsync: read == 0, remaining: {remaining}");
                break;
            }

            await outputStream.WriteAsync(buffer, 0, read, cancellationToken);
            CopiedBytes += read;
            remaining -= read;
        }
    }

    // Stream implementation (minimal stubs)
    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new System.NotSupportedException();
    public override long Position { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
    /// <summary>
    /// Flush forwards to the output stream. Reading, seeking and length are not supported.
    /// </summary>
    public override void Flush() => _outputStream.Flush();
    public override int Read(byte[] buffer, int offset, int count) => throw new System.NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new System.NotSupportedException();
    public override void SetLength(long value) => throw new System.NotSupportedException();

    /// <summary>
    /// Blocks on WriteAsync, so synchronous writes go through the same state handling.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
        // in case someone calls write sync.
        WriteAsync(buffer, offset, count).GetAwaiter().GetResult();
    }
}
