// Stand-in for the Emgu.CV library, which no registry here serves: the enum values, scalar and
// point vectors MediaEngine uses. Enum values are OpenCV's own numbers.
using System;
using System.Drawing;
using Cv = OpenCvSharp;

namespace Emgu.CV.CvEnum
{
	public enum DepthType { Cv8U = 0, Cv32F = 5 }
	public enum ColorConversion { Rgb2Bgr = 4, Bgr2Gray = 6, Bgra2Gray = 10 }
	public enum ThresholdType { Binary = 0 }
	public enum ElementShape { Rectangle = 0 }
	public enum BorderType { Reflect101 = 4 }
	public enum RetrType { External = 0 }
	public enum ChainApproxMethod { ChainApproxSimple = 2 }
}

namespace Emgu.CV.Structure
{
	public struct MCvScalar
	{
		public double V0, V1, V2, V3;

		public MCvScalar(double v0) { V0 = v0; V1 = V2 = V3 = 0; }
	}
}

namespace Emgu.CV.Util
{
	public class VectorOfPoint : IDisposable
	{
		internal Cv.Point[] Items;

		internal VectorOfPoint(Cv.Point[] items) { Items = items; }

		public int Size => Items.Length;

		public Point this[int index] => new Point(Items[index].X, Items[index].Y);

		public void Dispose() { }
	}

	public class VectorOfVectorOfPoint : IDisposable
	{
		internal VectorOfPoint[] Items = new VectorOfPoint[0];

		public int Size => Items.Length;

		public VectorOfPoint this[int index] => Items[index];

		public void Dispose() { }
	}
}
