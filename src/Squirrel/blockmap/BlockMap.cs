/*
 * JSON model of a blockmap: a format version and a list of files, each split into blocks that are
 * described by parallel checksum and size arrays plus a starting offset. Versions are written as
 * the strings "1" and "2" through their EnumMember values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Squirrel.blockmap;

internal class FileChunks
{
    [JsonProperty("checksums")] public string[] Checksums { get; set; } = new string[0];

    [JsonProperty("sizes")] public long[] Sizes { get; set; } = new long[0];
}

internal class BlockMapFile : FileChunks
{
    [JsonProperty("offset")] public long Offset { get; set; }

    [JsonProperty("name")] public string Name { get; set; } = "";
}

internal class BlockMap
{
    [JsonProperty("version"), JsonConverter(typeof(StringEnumConverter))]
    public BlockMapVersion Version { get; set; } = BlockMapVersion.Version1;

    [JsonProperty("files")] public BlockMapFile[] Files { get; set; } = new BlockMapFile[0];
}

internal enum BlockMapVersion
{
    [EnumMember(Value = "1")] Version1,
    [EnumMember(Value = "2")] Version2,
}
