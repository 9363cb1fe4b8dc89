// Stand-in for the Emgu.CV library, which no registry here serves: only the members MediaEngine
// calls, each handed on to OpenCvSharp4 (the native OpenCV runtime comes from its runtime package).
using System;
using System.Drawing;
using Emgu.CV.CvEnum;
using Cv = OpenCvSharp;

namespace Emgu.CV
{
	/// <summary>What Mat and UMat share: an OpenCV matrix.</summary>
	public abstract class CvArray : IDisposable
	{
		internal Cv.Mat M;

		public bool IsEmpty => M.Empty();
		public int NumberOfChannels => M.Channels();
		public Size Size => new Size(M.Cols, M.Rows);

		public void CopyTo(CvArray dst) => M.CopyTo(dst.M);

		/// <summary>Same channel count, new depth.</summary>
		public void ConvertTo(CvArray dst, DepthType depth) => M.ConvertTo(dst.M, (Cv.MatType)(int)depth);

		public void Dispose() => M.Dispose();
	}

	public class Mat : CvArray
	{
		public Mat() { M = new Cv.Mat(); }

		internal Mat(Cv.Mat m) { M = m; }

		/// <summary>Wraps the given pixels without copying them.</summary>
		public Mat(int rows, int cols, DepthType type, int channels, IntPtr data, int step)
		{
			M = Cv.Mat.FromPixelData(rows, cols, Cv.MatType.MakeType((int)type, channels), data, step);
		}

		public Mat Clone() => new Mat(M.Clone());
	}

	/// <summary>OpenCL is not used: a UMat is a plain matrix here.</summary>
	public class UMat : CvArray
	{
		public UMat() { M = new Cv.Mat(); }

		public UMat Clone() => new UMat { M = M.Clone() };
	}
}
