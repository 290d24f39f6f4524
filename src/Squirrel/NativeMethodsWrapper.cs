/*
 * Wraps the Win32 INI profile calls so callers can read or write one key in a section of a given
 * file.
 */
using System.Text;

namespace Squirrel
{
    static class NativeMethodsWrapper
    {
        public static string IniReadValue(string section, string key, string @default, string @file)
        {
            // Values longer than the 4096-character buffer come back truncated, and a missing key
            // yields the supplied default.
            var sb = new StringBuilder(4096);
            NativeMethods.GetPrivateProfileString(section, key, @default, sb, 4096, @file);
            return sb.ToString();
        }

        public static bool IniWriteValue(string section, string key, string value, string @file)
        {
            return NativeMethods.WritePrivateProfileString(section, key, value, @file);
        }
    }
}
