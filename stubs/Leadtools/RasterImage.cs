// Stand-in for LEADTOOLS' core types (namespace Leadtools): the image, its region and the licence
// calls, only as far as FenroMex calls them. The image is a System.Drawing Bitmap.
using System;
using System.Drawing;

namespace Leadtools
{
    public enum RasterImageFormat { Unknown, Bmp, Gif, Jpeg, Png, Tif, CcittGroup4 }
    public enum RasterPaintSizeMode { Normal, None, Fit, FitAlways, FitWidth }
    public enum RasterPaintAlignMode { Near, Center, Far }
    public enum RasterViewPerspective { TopLeft }
    public enum RasterSizeFlags { None, Resample }

    [Flags]
    public enum RasterPaintDisplayModeFlags { None = 0, ScaleToGray = 1 }

    public struct RasterPaintProperties
    {
        public RasterPaintDisplayModeFlags PaintDisplayMode { get; set; }
        public static RasterPaintProperties Default { get { return new RasterPaintProperties(); } }
    }

    /// <summary>Maps image pixels to display pixels: x * XScalarNumerator / XScalarDenominator + XOffset.</summary>
    public class RasterRegionXForm
    {
        public int XOffset { get; set; }
        public int YOffset { get; set; }
        public int XScalarNumerator { get; set; } = 1;
        public int XScalarDenominator { get; set; } = 1;
        public int YScalarNumerator { get; set; } = 1;
        public int YScalarDenominator { get; set; } = 1;
        public RasterViewPerspective ViewPerspective { get; set; }
    }

    public class RasterImageChangedEventArgs : EventArgs { }

    public class RasterImage : IDisposable
    {
        private Rectangle _region;

        public RasterImage(Bitmap bitmap, RasterImageFormat originalFormat, int bitsPerPixel)
        {
            Bitmap = bitmap;
            OriginalFormat = originalFormat;
            BitsPerPixel = bitsPerPixel;
        }

        /// <summary>The pixels; the stand-in's other parts draw and save it.</summary>
        internal Bitmap Bitmap { get; set; }

        public event EventHandler<RasterImageChangedEventArgs> Changed;

        public int Width { get { return Bitmap.Width; } }
        public int Height { get { return Bitmap.Height; } }
        public int ImageWidth { get { return Bitmap.Width; } }
        public int ImageHeight { get { return Bitmap.Height; } }
        public int BitsPerPixel { get; private set; }
        public RasterImageFormat OriginalFormat { get; private set; }

        // The region is one rectangle in image pixels (what the viewer's Region mode draws).
        public bool HasRegion { get { return !_region.IsEmpty; } }
        public void MakeRegionEmpty() { _region = Rectangle.Empty; }
        internal void SetRegion(Rectangle region) { _region = Rectangle.Intersect(region, new Rectangle(0, 0, Width, Height)); }

        public Rectangle GetRegionBounds(RasterRegionXForm xForm)
        {
            if (xForm == null) return _region;
            return Rectangle.FromLTRB(
                _region.Left * xForm.XScalarNumerator / xForm.XScalarDenominator + xForm.XOffset,
                _region.Top * xForm.YScalarNumerator / xForm.YScalarDenominator + xForm.YOffset,
                _region.Right * xForm.XScalarNumerator / xForm.XScalarDenominator + xForm.XOffset,
                _region.Bottom * xForm.YScalarNumerator / xForm.YScalarDenominator + xForm.YOffset);
        }

        /// <summary>Turns the pixels clockwise by 90, 180 or 270 (-90) degrees; the region is dropped.</summary>
        public void RotateViewPerspective(int angle)
        {
            angle = ((angle % 360) + 360) % 360;
            if (angle == 0) return;
            Bitmap.RotateFlip(angle == 90 ? RotateFlipType.Rotate90FlipNone : angle == 180 ? RotateFlipType.Rotate180FlipNone : RotateFlipType.Rotate270FlipNone);
            MakeRegionEmpty();
            OnChanged();
        }

        internal void OnChanged()
        {
            if (Changed != null) Changed(this, new RasterImageChangedEventArgs());
        }

        public IntPtr ToHBitmap()
        {
            return Bitmap.GetHbitmap();
        }

        public void Dispose()
        {
            if (Bitmap != null) Bitmap.Dispose();
        }
    }

    public enum RasterSupportType
    {
        Barcode1D, MedicalPrintDICOM, MedicalQuery, CodecsCmp, CodecsCmw, CodecsGif, CodecsJ2k, CodecsTif,
        CodecsPresavant, CodecsXps, CodecsPng, ClassicPdf, LTSCAN, ContentAnalyzer, Kernel, PDF, ImageFX,
        Medical, MedicalDraw, AntiVirus, Document, MedicalThumbnail, LEADTOOLS, Annotations, BeginColorAndLocking,
        MedicalJpipClient, MedicalStore, DICOSDICOS, DICOSSCP, DICOSSCU, Annotate, Ocr, BarcodeAnnotation,
        MedicalSecurity, MedicalWorklist, MedicalSmartScu, MedicalWebDistribution, CommonDialogs, LTCLEAN,
        LTTWAIN, ImageProcessing, BeginDisplayAndPrinting
    }

    /// <summary>
    /// Licensing: no key is ever accepted, so every feature stays locked. The stand-in's codecs and
    /// viewer do not depend on the locks, and it has no evaluation period.
    /// </summary>
    public static class RasterSupport
    {
        public static void Unlock(RasterSupportType type, string key) { }
        public static bool IsLocked(RasterSupportType type) { return true; }
        public static bool KernelExpired { get { return false; } }
    }
}
