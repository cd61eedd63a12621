// Stand-in for LEADTOOLS' image processing commands (namespace Leadtools.ImageProcessing) that
// FenroMex runs: resize and the floater combine, done with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Leadtools.ImageProcessing
{
    /// <summary>Resamples the image to Width x Height.</summary>
    public class SizeCommand
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public RasterSizeFlags Flags { get; set; }

        public void Run(RasterImage image)
        {
            Bitmap resized = new Bitmap(Width, Height);
            using (Graphics g = Graphics.FromImage(resized))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.DrawImage(image.Bitmap, 0, 0, Width, Height);
            }
            image.Bitmap.Dispose();
            image.Bitmap = resized;
            image.OnChanged();
        }
    }

    [Flags]
    public enum CombineFastCommandFlags { OperationAdd = 1, Destination0 = 2 }

    /// <summary>Draws the source image (from SourcePoint) into DestinationRectangle of DestinationImage.</summary>
    public class CombineFastCommand
    {
        public RasterImage DestinationImage { get; set; }
        public Rectangle DestinationRectangle { get; set; }
        public Point SourcePoint { get; set; }
        public CombineFastCommandFlags Flags { get; set; }

        public void Run(RasterImage image)
        {
            using (Graphics g = Graphics.FromImage(DestinationImage.Bitmap))
                g.DrawImage(image.Bitmap, DestinationRectangle, new Rectangle(SourcePoint, DestinationRectangle.Size), GraphicsUnit.Pixel);
            DestinationImage.OnChanged();
        }
    }
}
