/*
 * Event payload types for the viewer: a checked date range, a string or object payload, motion
 * results with images and contour polygons, decoded FFmpeg frames, bar show or hide requests and
 * per-contour motion flags. Two types own resources. MotionDetectedEventArgs disposes its Bitmap,
 * and ImageReadyEventArgs releases its AVFrame's buffers. The receiver decides when Dispose runs,
 * and anything read from them is tied to that lifetime.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media.Imaging;
using FFmpeg.AutoGen;

namespace IpCameraViewer.Tools
{
	public class DateRange
	{
		private DateTime beginTime;
		private DateTime endTime;
		public DateRange(DateTime beginTime, DateTime endTime)
		{
			// Equal times pass. The order is checked only here, and the property setters accept
			// any value afterwards.
			if (beginTime > endTime)
				throw new ArgumentOutOfRangeException(string.Format(ck.cw.bA() + beginTime.ToString() + ck.cw.ba() + endTime.ToString() + ck.cw.F(), new object[] { }));
			this.BeginTime = beginTime;
			this.EndTime = endTime;
		}
		public DateTime BeginTime { get { return beginTime; } set { beginTime = value; } }
		public DateTime EndTime { get { return endTime; } set { endTime = value; } }
	}

	public class GeneralEventArgs : EventArgs
	{
		private string str;
		private object obj;
		public GeneralEventArgs(object obj, string str = null)
		{
			this.StringValue = str;
			this.ObjectValue = obj;
		}
		public string StringValue { get { return str; } set { str = value; } }
		public object ObjectValue { get { return obj; } set { obj = value; } }
	}

	public class MotionDetectedEventArgs : EventArgs, IDisposable
	{
		private bool disposed;
		private Bitmap bitmap;

		private BitmapSource bitmapSource;

		private IList<Point[]> listPolygons;

		public MotionDetectedEventArgs(Bitmap bitmap, BitmapSource bitmapSource, IList<Point[]> listPolygons)
		{
			this.BitmapValue = bitmap;
			this.BitmapSourceValue = bitmapSource;
			this.CountorsValue = listPolygons;
		}

		public Bitmap BitmapValue
		{
			get { return bitmap; }
			set { bitmap = value; }
		}

		public BitmapSource BitmapSourceValue
		{
			get { return bitmapSource; }
			set { bitmapSource = value; }
		}

		public IList<Point[]> CountorsValue
		{
			get { return listPolygons; }
			set { listPolygons = value; }
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The Bitmap is disposed only on an explicit Dispose; the finalizer path leaves it alone.
		/// BitmapSourceValue and the polygon list are never touched.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposed) return;
			if (disposing)
			{
				if (this.BitmapValue != null)
					this.BitmapValue.Dispose();
			}
			disposed = true;
		}

		~MotionDetectedEventArgs()
		{
			Dispose(false);
		}
	}

	/// <summary>
	/// Holds the AVFrame struct by value; its data pointers refer to FFmpeg reference-counted
	/// buffers.
	/// </summary>
	public unsafe class ImageReadyEventArgs : EventArgs, IDisposable
	{
		AVFrame avFrame;
		byte[] frameBuffer;
		private bool disposedValue;

		public ImageReadyEventArgs(AVFrame avFrame, byte[] frameBuffer = null)
		{
			this.avFrame = avFrame;
			this.frameBuffer = frameBuffer;
		}

		public byte[] FrameBuffer { get { return frameBuffer; } }

		/// <summary>
		/// Each read converts the frame again and returns a new Bitmap, which the caller owns.
		/// </summary>
		public Bitmap Bitmap
		{
			get
			{
				if (disposedValue)
					throw new ObjectDisposedException(ck.cw.bB());
				var bitmap = MediaUtils.ConvertToBitmap(avFrame);
				return bitmap;
			}
		}

		public AVFrame AVFrame
		{
			get
			{
				if (disposedValue)
					throw new ObjectDisposedException(ck.cw.bB());
				return avFrame;
			}
		}

		public void Dispose()
		{
			if (!disposedValue)
			{
				// fixed pins the field so its address can go to av_frame_unref, which drops the
				// buffer references and resets the frame. The call is skipped when data[0] is
				// null, meaning the frame holds no data.
				fixed (AVFrame* frame = &avFrame)
				{
					if ((IntPtr)(frame->data[0]) != IntPtr.Zero)
						FFmpeg.AutoGen.ffmpeg.av_frame_unref(frame);
				}
				disposedValue = true;
			}
		}

		/// <summary>
		/// The finalizer uses the same path, so the buffers are unreferenced even without an
		/// explicit Dispose.
		/// </summary>
		~ImageReadyEventArgs()
		{
			Dispose();
		}
	}

	public class SwitchBarsEventArgs : EventArgs
	{
		bool? show;
		bool makeItFast;

		public SwitchBarsEventArgs(bool? show, bool makeItFast)
		{
			this.NeedToShow = show;
			this.MakeItFast = makeItFast;
		}
		public bool? NeedToShow
		{
			get
			{
				return show;
			}
			set
			{
				show = value;
			}
		}
		public bool MakeItFast
		{
			get
			{
				return makeItFast;
			}
			set
			{
				makeItFast = value;
			}
		}
	}


	/// <summary>
	/// Pairs a drawing polygon with a flag saying whether motion was detected inside it.
	/// </summary>
	public class ContourInfo
	{
		public bool IsMotionDetected { get; set; }

		public Point[] DrawingPolygon { get; set; }
	}

	public class MotionContoursEventArgs : EventArgs
	{
		public List<ContourInfo> Contours { get; set; }

		public MotionContoursEventArgs(List<ContourInfo> contours)
		{
			Contours = contours;
		}
	}
}
