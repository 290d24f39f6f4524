/*
 * Shortcut locations as bit values, where All equals Menu plus Desktop.
 */
using System.IO.Compression;
using System.Runtime.Versioning;

namespace Squirrel {
    enum ShortcutOption {
        None = 0,
        Menu = 1,
        Desktop = 2,
        All = 3
    }
}
