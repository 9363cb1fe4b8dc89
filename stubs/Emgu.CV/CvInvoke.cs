// Stand-in for the Emgu.CV library, which no registry here serves: only the CvInvoke calls
// MediaEngine makes, each handed on to OpenCvSharp4.
using System.Drawing;
using System.Linq;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Cv = OpenCvSharp;

namespace Emgu.CV
{
	public static class CvInvoke
	{
		public static void CvtColor(CvArray src, CvArray dst, ColorConversion code) =>
			Cv.Cv2.CvtColor(src.M, dst.M, (Cv.ColorConversionCodes)(int)code);

		public static void GaussianBlur(CvArray src, CvArray dst, Size ksize, double sigmaX) =>
			Cv.Cv2.GaussianBlur(src.M, dst.M, new Cv.Size(ksize.Width, ksize.Height), sigmaX);

		public static void Resize(CvArray src, CvArray dst, Size dsize) =>
			Cv.Cv2.Resize(src.M, dst.M, new Cv.Size(dsize.Width, dsize.Height));

		public static void AbsDiff(CvArray src1, CvArray src2, CvArray dst) => Cv.Cv2.Absdiff(src1.M, src2.M, dst.M);

		public static double Threshold(CvArray src, CvArray dst, double threshold, double maxValue, ThresholdType type) =>
			Cv.Cv2.Threshold(src.M, dst.M, threshold, maxValue, (Cv.ThresholdTypes)(int)type);

		public static Mat GetStructuringElement(ElementShape shape, Size ksize, Point anchor) =>
			new Mat(Cv.Cv2.GetStructuringElement((Cv.MorphShapes)(int)shape, new Cv.Size(ksize.Width, ksize.Height), new Cv.Point(anchor.X, anchor.Y)));

		public static void Dilate(CvArray src, CvArray dst, CvArray element, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue) =>
			Cv.Cv2.Dilate(src.M, dst.M, element.M, new Cv.Point(anchor.X, anchor.Y), iterations, (Cv.BorderTypes)(int)borderType,
				new Cv.Scalar(borderValue.V0, borderValue.V1, borderValue.V2, borderValue.V3));

		/// <summary>The hierarchy matrix is left as it is: the app does not read it.</summary>
		public static void FindContours(CvArray image, VectorOfVectorOfPoint contours, CvArray hierarchy, RetrType mode, ChainApproxMethod method)
		{
			Cv.Cv2.FindContours(image.M, out Cv.Point[][] found, out _, (Cv.RetrievalModes)(int)mode, (Cv.ContourApproximationModes)(int)method);
			contours.Items = found.Select(c => new VectorOfPoint(c)).ToArray();
		}

		public static Rectangle BoundingRectangle(VectorOfPoint points)
		{
			var r = Cv.Cv2.BoundingRect(points.Items);
			return new Rectangle(r.X, r.Y, r.Width, r.Height);
		}

		public static void AccumulateWeighted(CvArray src, CvArray dst, double alpha) => Cv.Cv2.AccumulateWeighted(src.M, dst.M, alpha, null);
	}
}
