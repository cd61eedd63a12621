using System;
using System.Drawing;
using Leadtools;
using Leadtools.WinForms;
using System.Runtime.InteropServices;

/// <summary>
/// This class is derived from <see cref="RasterImageViewer"/> to extend its functionality.
/// </summary>
/// <remarks>
/// This class can be used as a replacement to <b>RasterImageViewer</b> object and it adds the Zooming and CenterMode functionality.
/// </remarks>

namespace FenroMex
{


	[ComVisible(false)]
	public class ImageViewer : RasterImageViewer
	{
		ZoomModeEnum zoomMode;
		CenterModeEnum centerMode;
		double zoom = 1;

		public ImageViewer()
			: base()
		{
			base.EnableScrollingInterface = true;
		}
		public void SetDisplayLocation(int x, int y)
		{
			base.ScrollPosition = new System.Drawing.Point(x, y);
		}

		/// <summary>
		/// Convert coordinates from the screeen location to the image coordinates
		/// </summary>
		/// <param name="pt">The location in the viewer.</param>
		/// <returns>The location in the image, clipped to the image size.</returns>
		public System.Drawing.Point CoordToImagePoint(System.Drawing.Point pt)
		{
			// With no image loaded the result stays (0, 0).
			System.Drawing.Point img = new System.Drawing.Point();
			if (this.IsImageAvailable)
			{
				System.Drawing.Point phyRectTLOffset = new System.Drawing.Point();
				if (this.PhysicalViewRectangle.X > 0)
					phyRectTLOffset.X = this.PhysicalViewRectangle.X;
				if (this.PhysicalViewRectangle.Y > 0)
					phyRectTLOffset.Y = this.PhysicalViewRectangle.Y;
				// The offset is taken only when the page is inset inside the client area (image
				// smaller than the view); a negative X or Y means the page is scrolled and the
				// scroll is subtracted instead. Example: offset 20, scale 2, scroll 0, screen X
				// 120 gives image X 50.
				img = new System.Drawing.Point((int)((pt.X - phyRectTLOffset.X - this.ScrollPosition.X) / this.CurrentXScaleFactor), (int)((pt.Y - phyRectTLOffset.Y - this.ScrollPosition.Y) / this.CurrentYScaleFactor));
				// Results are clamped to 0..ImageWidth/ImageHeight inclusive, so a point past the
				// edge maps to the edge rather than outside the page.
				if (img.X < 0)
					img.X = 0;
				if (img.X > this.Image.ImageWidth)
					img.X = this.Image.ImageWidth;
				if (img.Y < 0)
					img.Y = 0;
				if (img.Y > this.Image.ImageHeight)
					img.Y = this.Image.ImageHeight;
			}
			return img;
		}
		/// <summary>
		/// Convert coordinates from the image coordinates to the screen (viewer) location
		/// </summary>
		/// <param name="pt">The location in the image.</param>
		/// <returns>The location in the viewer.</returns>
		public System.Drawing.Point ImagePointToCoord(System.Drawing.Point pt)
		{
			System.Drawing.Point screen = new System.Drawing.Point();
			if (this.IsImageAvailable)
			{
				System.Drawing.Point phyRectTLOffset = new System.Drawing.Point();
				if (this.PhysicalViewRectangle.X > 0)
					phyRectTLOffset.X = this.PhysicalViewRectangle.X;
				if (this.PhysicalViewRectangle.Y > 0)
					phyRectTLOffset.Y = this.PhysicalViewRectangle.Y;
				// Inverse of CoordToImagePoint without clamping; image X 50 at scale 2 with offset
				// 20 gives screen X 120.
				screen = new System.Drawing.Point((int)(pt.X * this.CurrentXScaleFactor + this.ScrollPosition.X + phyRectTLOffset.X), (int)(pt.Y * this.CurrentYScaleFactor + this.ScrollPosition.Y + phyRectTLOffset.Y));
			}
			return screen;
		}
		/// <summary>
		/// Gets the current displayed zoom when in <see cref="ZoomModeEnum.Normal"/> mode.
		/// </summary>
		public double Zoom
		{
			get { return zoom; }
			set
			{
				zoom = value;
				if (ZoomMode == ZoomModeEnum.Normal)
				{
					SizeMode = RasterPaintSizeMode.None;
					ScaleFactor = zoom;
				}
				else
				{
					// Outside Normal mode the assigned value is discarded and Zoom reports the
					// scale the viewer actually uses.
					zoom = CurrentXScaleFactor;
				}
			}
		}

		/// <summary>
		/// Dynamically sets the current Zoom Mode. Note that the <b>Zoom Mode</b> is not a static constant value.
		/// </summary>
		/// <value></value>
		/// <remarks>
		/// The <b>ZoomMode</b> can also be <see cref="ZoomModeEnum.Normal"/>, <see cref="ZoomModeEnum.FitWidth"/> or <see cref="ZoomModeEnum.FitPage"/>.
		/// Changes to the zoom mode are accompanied by <see cref="ScaleFactor"/> changes if the zoom mode is not <see cref="ZoomModeEnum.Normal"/>.
		/// </remarks>
		public ZoomModeEnum ZoomMode
		{
			get { return zoomMode; }
			set
			{
				zoomMode = value;
				switch (zoomMode)
				{
					case ZoomModeEnum.Normal:
						// Entering Normal keeps the scale the fit mode last produced, so switching
						// modes does not visibly jump.
						zoom = CurrentXScaleFactor;
						SizeMode = RasterPaintSizeMode.None;
						ScaleFactor = zoom;
						break;
					case ZoomModeEnum.FitWidth:
						// The scale factor is reset to 1 before the fit size mode is set, so the
						// fit is computed from a neutral scale.
						ScaleFactor = 1;
						SizeMode = RasterPaintSizeMode.FitWidth;
						break;
					case ZoomModeEnum.FitPage:
						ScaleFactor = 1;
						SizeMode = RasterPaintSizeMode.Fit;
						break;

				}
			}
		}
		/// <summary>
		/// Zoom-In one zoom step if within allowed zoom range
		/// </summary>
		/// <remarks>
		/// <para>The ZoomMode is set to <see cref="ZoomModeEnum.Normal"/> if not already.</para>
		/// <para>The maximum ScaleFactor is limited to 30 (3000 zoom).</para>
		/// </remarks>
		public void ZoomIn()
		{
			double newScale;
			// The limit is checked before stepping, so the final step may end slightly above 30;
			// only the centred path clips to 0.1..30.
			if (this.ScaleFactor > 30)
			{
				return;
			}
			if (CenterMode == CenterModeEnum.None)
			{
				// do not re-position anything
				ZoomMode = ZoomModeEnum.Normal;
				// Each step multiplies by 1.1, so ten steps from 1.0 reach about 2.59.
				ScaleFactor = (ScaleFactor * 1.1f);
				zoom = ScaleFactor;
			}
			else
			{
				// Normal first, as above, so the step starts from the scale a fit mode shows.
				ZoomMode = ZoomModeEnum.Normal;
				newScale = (ScaleFactor * 1.1f);
				ZoomAndCenter(this, newScale);
				zoom = ScaleFactor;
			}
			
		}
		/// <summary>
		/// Zoom-Out one zoom step if within allowed zoom range
		/// </summary>
		/// <remarks>
		/// <para>The ZoomMode is set to <see cref="ZoomModeEnum.Normal"/> if not already.</para>
		/// <para>The minimum ScaleFactor is limited to 0.1 (10 zoom).</para>
		/// </remarks>
		public void ZoomOut()
		{
			double newScale;
			// Checked before stepping, so the scale may go just below 0.1 on the uncentred path.
			if (this.ScaleFactor < .1f)
			{
				return;
			}
			if (CenterMode == CenterModeEnum.None)
			{
				// do not re-position anything
				ZoomMode = ZoomModeEnum.Normal;
				ScaleFactor = (ScaleFactor / 1.1f);
				zoom = ScaleFactor;
			}
			else
			{
				ZoomMode = ZoomModeEnum.Normal;
				newScale = (ScaleFactor / 1.1f);
				ZoomAndCenter(this, newScale);
				zoom = ScaleFactor;
			}
		}

		public CenterModeEnum CenterMode
		{
			get { return centerMode; }
			set
			{
				centerMode = value;
				// Modes other than None and Both leave the align modes as they were.
				switch (centerMode)
				{
					case CenterModeEnum.None:
						VerticalAlignMode = RasterPaintAlignMode.Near;
						HorizontalAlignMode = RasterPaintAlignMode.Near;
						break;

					case CenterModeEnum.Both:
						VerticalAlignMode = RasterPaintAlignMode.Center;
						HorizontalAlignMode = RasterPaintAlignMode.Center;
						break;



				}
			}
		}

		private void ZoomAndCenter(RasterImageViewer viewer, double scaleFactor)
		{
			// Clip allowed zoom
			scaleFactor = Math.Max(0.1, Math.Min(30, scaleFactor));

			if (viewer.ScaleFactor == scaleFactor)
				// No change
				return;

			// Find the center of what is being displayed now
			Rectangle r1 = Rectangle.Intersect(viewer.PhysicalViewRectangle, viewer.ClientRectangle);
			// The centre of the visible part of the page is taken in physical pixels, then mapped
			// to logical coordinates so it survives the scale change.
			PointF center = new PointF(r1.Left + r1.Width / 2, r1.Top + r1.Height / 2);
			// Convert to logical coordinates
			Transformer transformer = new Transformer(viewer.Transform);
			center = transformer.PointToLogical(center);

			// The viewer is always set to no sizemode, and simple zoom by itself
			viewer.ScaleFactor = scaleFactor;

			// Convert the location back to physical location at the new zoom
			transformer = new Transformer(viewer.Transform);
			// The transform must be rebuilt after the scale change, since the old one still holds
			// the previous scale.
			center = transformer.PointToPhysical(center);

			// Re-center the image on that location
			viewer.CenterAtPoint(Point.Round(center));
		}
	}
}
