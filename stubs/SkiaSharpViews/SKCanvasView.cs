// Stand-in for SkiaSharp.Views.Maui (no registry here serves it): a canvas view that paints into a real
// SKSurface sized from its bounds and the display density, raises PaintSurface, and keeps the last frame.
using SkiaSharp;

namespace SkiaSharp.Views.Maui
{
	public class SKPaintSurfaceEventArgs : EventArgs
	{
		public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
		{
			Surface = surface;
			Info = info;
		}

		public SKSurface Surface { get; }
		public SKImageInfo Info { get; }
	}
}

namespace SkiaSharp.Views.Maui.Controls
{
	public class SKCanvasView : Microsoft.Maui.Controls.View
	{
		public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

		/// <summary>The last painted frame, or null before the first paint.</summary>
		public SKImage? LastFrame { get; private set; }

		/// <summary>Raised after each frame is painted.</summary>
		public event EventHandler? FramePainted;

		public void InvalidateSurface()
		{
			double density = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo.Density;
			int w = (int)Math.Round(Width * density), h = (int)Math.Round(Height * density);
			if (w <= 0 || h <= 0)
			{
				return;
			}
			var info = new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
			using var surface = SKSurface.Create(info);
			PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
			var old = LastFrame;
			LastFrame = surface.Snapshot();
			old?.Dispose();
			FramePainted?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Writes the last frame as a PNG file; false when nothing was painted yet.</summary>
		public bool WriteLastFrameAsPng(string path)
		{
			if (LastFrame == null)
			{
				return false;
			}
			using var data = LastFrame.Encode(SKEncodedImageFormat.Png, 100);
			using var f = File.Create(path);
			data.SaveTo(f);
			return true;
		}
	}
}
