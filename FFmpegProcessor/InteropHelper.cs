/*
 * Wraps kernel32 calls that set the directory Windows searches when loading native DLLs, and copy
 * raw unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;

namespace FFmpegProcessor;

public class InteropHelper
{
    [DllImport("kernel32", SetLastError=true)]
    private static extern bool SetDllDirectory(string lpPathName);
    /// <summary>
    /// RtlMoveMemory behaves like memmove, so overlapping source and destination ranges copy
    /// correctly.
    /// </summary>
    [DllImport("Kernel32.dll", EntryPoint="RtlMoveMemory")]
    public static extern void CopyMemory(nint Destination, nint Source, int Length);

    public static void RegisterLibrariesSearchPath(string path)
    {
        SetDllDirectory(path);
    }
}
