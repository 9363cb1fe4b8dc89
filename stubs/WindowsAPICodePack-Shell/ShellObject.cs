// Stand-in for the WindowsAPICodePack-Shell library, which no registry here serves: only
// ShellObject.FromParsingName(path).Properties.System.Media.Duration, which Pages/Record.cs reads.
// It stands in for the Windows shell property system, which this machine lacks, so reading a
// value throws and Record falls back to ffprobe.
using System;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace Microsoft.WindowsAPICodePack.Shell
{
	public class ShellObject : IDisposable
	{
		public static ShellObject FromParsingName(string parsingName) => new ShellObject();

		public ShellProperties Properties { get; } = new ShellProperties();

		public void Dispose() { }
	}
}

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
	public interface IShellProperty
	{
		object ValueAsObject { get; }
	}

	public class ShellProperties
	{
		public PropertySystem System { get; } = new PropertySystem();
	}

	public class PropertySystem
	{
		public PropertySystemMedia Media { get; } = new PropertySystemMedia();
	}

	public class PropertySystemMedia
	{
		/// <summary>System.Media.Duration, in 100 ns units where the shell can read it.</summary>
		public IShellProperty Duration { get; } = new UnreadableProperty();
	}

	class UnreadableProperty : IShellProperty
	{
		public object ValueAsObject => throw new PlatformNotSupportedException("The Windows shell property system is not available here.");
	}
}
