// Stand-in for the ONVIF client library's helpers (namespace utils), which no registry here serves:
// only the members this app calls.
using Microsoft.FSharp.Control;

namespace utils
{
    public static class Apm
    {
        public static T RunSynchronously<T>(FSharpAsync<T> computation)
        {
            return FSharpAsync.RunSynchronously(computation, null, null);
        }
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
