/*
 * JSON model of the latest release's metadata. The updater uses Version and Path to build URLs and
 * paths, Sha512 to verify the rebuilt file, and the first Files entry's Size to check the plan.
 */
using Newtonsoft.Json;

namespace Squirrel.blockmap;

internal class LatestInfo
{
    [JsonProperty("version")] public string Version { get; set; } = "";

    [JsonProperty("sha512")] public string Sha512 { get; set; }

    [JsonProperty("releaseDate")] public string ReleaseDate { get; set; }

    [JsonProperty("threshold")] public string Threshold { get; set; }

    [JsonProperty("files")] public FilesInfo[] Files { get; set; }

    [JsonProperty("path")] public string Path { get; set; } = "";
}

internal class FilesInfo
{
    [JsonProperty("size")] public long Size { get; set; }

    [JsonProperty("url")] public string Url { get; set; } = "";

    [JsonProperty("sha512")] public string Sha512 { get; set; } = "";
}
