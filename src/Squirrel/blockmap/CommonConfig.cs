/*
 * Shared network settings, a buffer size and a timeout, kept as mutable statics.
 */
namespace Squirrel.blockmap;

internal static class CommonConfig
{
    public static int NETWORK_BUFFER_SIZE = 81920;

    public static int NETWORK_TIMEOUT = 600;
}
