/*
 * Produces fixed-size thumbnail bitmaps for Content items, and falls back to drawn placeholders
 * when a file is missing, fails to load or has a type that is not rendered. CreateThumbBitmapLEAD
 * chooses the route: a cached ImageThumb, a missing-file picture, a raster page loaded with
 * Leadtools and fitted by ScaleImage, a PDF page rendered through PdfDocument, or the shell's file
 * icon stamped by StampIcon. The placeholders build on each other, and each ref overload paints
 * onto a bitmap it is given: empty is a gray framed square, corrupted adds a cross and a corner
 * icon, and missing adds red text. File lookups and raster loads are serialized through the shared
 * SyncLock, and the caller's delegate is handed the resulting bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using Leadtools;

using Leadtools.Codecs;
using Leadtools.ImageProcessing;
using Patagames.Pdf;
using Patagames.Pdf.Net;
using Patagames.Pdf.Enums;

namespace FenroMex
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ThumbsImage
    {
        /// <summary>
        /// These are the lower bounds ScaleImage applies to the fitted width and height, even when
        /// that stretches a very thin image.
        /// </summary>
        private const int minThumbW = 16;   // a 16x16 px image should be as small as possible
        private const int minThumbH = 16;	// a 16x16 px image should be as small as possible

        /// <summary>
        /// Marshalled layout filled by SHGetFileInfo; StampIcon reads only hIcon from it.
        /// </summary>
        public struct SHFILEINFO
        {
            public IntPtr hIcon;                        // : icon
            public IntPtr iIcon;                        // : icondex
            public uint dwAttributes;                   // : SFGAO_ flags
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;       // : type name
        };
		
        public const uint SHGFI_ICON = 0x000000100;     // get icon
        public const uint SHGFI_LARGEICON = 0x000000000;   // get large icon
        public const uint SHGFI_SMALLICON = 0x000000001;   // get small icon

        /// <summary>
        /// StampIcon calls this with SHGFI_ICON to get the shell's icon for a file; the returned
        /// icon handle must be freed with DestroyIcon.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("gdi32.dll")]
        public static extern IntPtr DeleteDC(IntPtr hDc);
        [DllImport("gdi32.dll")]
        public static extern IntPtr DeleteObject(IntPtr hObject);

        /// <summary>
        /// The new bitmap is not null, so the ref overload paints onto it instead of allocating
        /// another.
        /// </summary>
        public static System.Drawing.Bitmap CreateEmptyBitmap(System.Drawing.Size size)
        {
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(size.Width, size.Height);
            CreateEmptyBitmap(size, ref bmp);
            return bmp;
        }

        /// <summary>
        /// Fills the whole size with gray and draws a one-pixel black frame on the outermost
        /// pixels; a null bmp is allocated at that size, while an existing one is painted over from
        /// its top-left corner.
        /// </summary>
        public static void CreateEmptyBitmap(System.Drawing.Size size, ref System.Drawing.Bitmap bmp)
        {
            if (bmp == null)
                bmp = new System.Drawing.Bitmap(size.Width, size.Height);

            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp);
            System.Drawing.SolidBrush ss = new System.Drawing.SolidBrush(System.Drawing.Color.Gray);

            g.FillRectangle(ss, new System.Drawing.Rectangle(new System.Drawing.Point(), size));

            System.Drawing.Pen pp = new System.Drawing.Pen(System.Drawing.Color.Black, 1.0F);
            g.DrawRectangle(pp, new System.Drawing.Rectangle(new System.Drawing.Point(), new System.Drawing.Size(size.Width - 1, size.Height - 1)));
            pp.Dispose();
            ss.Dispose();
            g.Dispose();
        }

        /// <summary>
        /// CreateThumbBitmapLEAD uses this fallback when loading or rendering throws; the ref
        /// overload does the drawing.
        /// </summary>
        public static System.Drawing.Bitmap CreateCorruptedBitmap(string filename, int pageNo, System.Drawing.Size size)
        {
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(size.Width, size.Height);

            CreateCorruptedBitmap(filename, size, ref bmp);

            return bmp;
        }

        /// <summary>
        /// Over an empty frame, draws a black X inset 5 px from the corners and a thinner silver X
        /// shifted 2 px right. It then stamps the shell icon in the lower-right corner, which
        /// StampIcon skips if the file does not exist.
        /// </summary>
        public static void CreateCorruptedBitmap(string filename, System.Drawing.Size size, ref System.Drawing.Bitmap bmp)
        {
            CreateEmptyBitmap(size, ref bmp);

            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp);

            System.Drawing.Pen pp = new System.Drawing.Pen(System.Drawing.Color.Black, 2.0F);

            g.DrawLine(pp, new System.Drawing.Point(5, 5), new System.Drawing.Point(size.Width - 5, size.Height - 5));
            g.DrawLine(pp, new System.Drawing.Point(size.Width - 5, 5), new System.Drawing.Point(5, size.Height - 5));

            pp.Dispose();
            pp = new System.Drawing.Pen(System.Drawing.Color.Silver, 1.0F);

            g.DrawLine(pp, new System.Drawing.Point(size.Width - 3, 5), new System.Drawing.Point(7, size.Height - 5));
            g.DrawLine(pp, new System.Drawing.Point(7, 5), new System.Drawing.Point(size.Width - 3, size.Height - 5));
            pp.Dispose();
            g.Dispose();

            StampIcon(filename, ref bmp, false);
        }

        public static System.Drawing.Bitmap CreateMissingBitmap(string filename, System.Drawing.Size size)
        {
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(size.Width, size.Height);

            CreateMissingBitmap(filename, size, ref bmp);

            return bmp;
        }

        public static void CreateMissingBitmap(string filename, System.Drawing.Size size, ref System.Drawing.Bitmap bmp)
        {
            CreateCorruptedBitmap(filename, size, ref bmp);

            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp);
            System.Drawing.Font f = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 8.0F, System.Drawing.FontStyle.Regular);

            g.DrawString("File", f, System.Drawing.Brushes.Red, new System.Drawing.PointF(2, 2));
            g.DrawString("not", f, System.Drawing.Brushes.Red, new System.Drawing.PointF(2, 12));
            g.DrawString("found", f, System.Drawing.Brushes.Red, new System.Drawing.PointF(2, 22));

            f.Dispose();
            f = null;
            g.Dispose();
        }

        public static System.Drawing.Bitmap CreateIconBitmap(string filename, int pageNo, System.Drawing.Size size)
        {
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(size.Width, size.Height);

            CreateIconBitmap(filename, pageNo, size, ref bmp);

            return bmp;
        }

        /// <summary>
        /// Unlike the corrupted variant, the icon is centered on a plain gray frame.
        /// </summary>
        public static void CreateIconBitmap(string filename, int pageNo, System.Drawing.Size size, ref System.Drawing.Bitmap bmp)
        {
            CreateEmptyBitmap(size, ref bmp);

            StampIcon(filename, ref bmp, true);
        }


        /// <summary>
        /// Called with the content being thumbnailed, null as the second argument on every path
        /// here, and the result bitmap; its return value is ignored.
        /// </summary>
        public delegate bool OnNewThumbDelegate(Content contentInfo, Content newContentInfo, System.Drawing.Bitmap bmp);

        /// <summary>
        /// Every path returns a bitmap after handing it to the delegate. An exception thrown by a
        /// delegate call inside the try block sends control to the catch block, which calls the
        /// delegate again with the corrupted picture.
        /// </summary>
        public static System.Drawing.Bitmap CreateThumbBitmapLEAD(Content content, System.Drawing.Size size, OnNewThumbDelegate newThumbDelegate)
        {
            System.Drawing.Bitmap result = null;

            // A cached thumbnail is returned as the same object, and the file is not checked.
            if (content.ImageThumb != null)
            {
                result = content.ImageThumb;
                if (newThumbDelegate != null)
                {
                    newThumbDelegate(content, null, result);
                }
                return result;
            }


            //-- content.ContentTypeInfo = ContentTypeEnum.UseParent: use the parent's file
            Content contentInfo = content;
            // UseParent content renders from a clone of its parent and carries over its own page
            // number. Both typed branches below require content itself not to be UseParent, so
            // such content always reaches the icon branch with the parent's file.
            if (content.ContentTypeInfo == ContentTypeEnum.UseParent && content.Parent != null)
            {
                contentInfo = content.Parent.Clone();
                contentInfo.PageNo = content.PageNo;
            }

            bool fileExists = false;
            string filename = null;
            // Tries the downloaded Filename first and then TempFilename; filename ends up null
            // when neither file exists.
            lock (ThumbsImage.SyncLock)
            {
                filename = contentInfo.Filename;
                fileExists = File.Exists(filename);
                if (!fileExists)
                {
                    filename = contentInfo.TempFilename;
                    fileExists = File.Exists(filename);
                    if (!fileExists)
                    {
                        filename = null;
                    }
                }
            }

            if (!fileExists)
            {
                // Passes Filename rather than TempFilename; neither file exists, so StampIcon adds
                // no icon.
                result = CreateMissingBitmap(contentInfo.Filename, size);
                if (newThumbDelegate != null)
                {
                    newThumbDelegate(content, null, result);
                }
                return result;
            }

            Leadtools.RasterImage image = null;
            Leadtools.Codecs.RasterCodecs c = null;
            try
            {
                c = new Leadtools.Codecs.RasterCodecs();
                c.Options.Load.AllocateImage = true;

                if (contentInfo.ContentTypeInfo == ContentTypeEnum.Image && content.ContentTypeInfo != ContentTypeEnum.UseParent)
                {
                    // Page numbers below 1, including an unset 0, load the first page; the page is
                    // both the first and the last page to load, so only one page is decoded.
                    int iPageNo = content.PageNo;

                    if (iPageNo < 1)
                        iPageNo = 1;

                    result = ThumbsImage.CreateEmptyBitmap(size);

                    lock (ThumbsImage.SyncLock)
                    {
                        image = c.Load(filename, 0, Leadtools.Codecs.CodecsLoadByteOrder.BgrOrGray, iPageNo, iPageNo);
                    }
                    // ScaleImage fits the page inside the gray frame and disposes the raster
                    // image.
                    ThumbsImage.ScaleImage(image, size, ref result);

                    if (newThumbDelegate != null)
                    {
                        newThumbDelegate(content, null, result);
                    }
                }
                else if (contentInfo.ContentTypeInfo == ContentTypeEnum.Pdf && content.ContentTypeInfo != ContentTypeEnum.UseParent)
                {
                    // Pages are numbered from 1 on Content but indexed from 0 in doc.Pages, so
                    // PageNo 3 renders doc.Pages[2]; a page past the end throws and falls to the
                    // corrupted picture.
                    int iPdfPageNo = Math.Max(content.PageNo, 1);
                    using (PdfDocument doc = PdfDocumentExtensions.LoadUnicode(filename))
                    {
                        // The page is stretched over the whole thumbnail on a white fill without
                        // keeping its aspect ratio, then copied into a GDI+ Bitmap before the PDF
                        // bitmap is disposed.
                        using (PdfBitmap bitmap = new PdfBitmap(size.Width, size.Height, true)) {
                            bitmap.FillRect(0, 0, size.Width, size.Height, System.Drawing.Color.White);
                            doc.Pages[iPdfPageNo - 1].Render(bitmap, 0, 0, size.Width, size.Height, PageRotate.Normal, RenderFlags.FPDF_ANNOT);
                            result = new System.Drawing.Bitmap(bitmap.Image);
                        }
                    }

                    if (newThumbDelegate != null)
                    {
                        newThumbDelegate(content, null, result);
                    }
                }
                else
                {
                    // Any other type, and all UseParent content, shows the shell icon of the file
                    // that was found.
                    result = CreateIconBitmap(filename, content.PageNo, size);

                    if (newThumbDelegate != null)
                    {
                        newThumbDelegate(content, null, result);
                    }
                }
            }
            catch
            {
                result = CreateCorruptedBitmap(filename, content.PageNo, size);

                if (newThumbDelegate != null)
                {
                    newThumbDelegate(content, null, result);
                }
            }
            finally
            {
                // Runs on every outcome, so the codecs object and the loaded image are released
                // even when loading throws.
                if (image != null)
                    image.Dispose();
                if (c != null)
                    c.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Fits the raster image inside a one-pixel border of bmp, keeping its aspect ratio and
        /// centering it, and draws it over whatever bmp already holds; it disposes rasterImage when
        /// done.
        /// </summary>
        public static void ScaleImage(Leadtools.RasterImage rasterImage, System.Drawing.Size size, ref System.Drawing.Bitmap bmp)
        {
            if (rasterImage == null)
                return;
            if (size.IsEmpty)
                return;

            if (bmp == null)
            {
                bmp = ThumbsImage.CreateEmptyBitmap(size);
            }

            // A source wider than 8 times the thumbnail is first resampled in place to one sixth
            // of each side; e.g. 1200 px wide for a 100 px thumbnail becomes 200 px, which cuts
            // the work of the later HBITMAP copy.
            if (rasterImage.Width > size.Width * 8)
            {
                new Leadtools.ImageProcessing.SizeCommand() { Flags = Leadtools.RasterSizeFlags.Resample, Width = rasterImage.Width / 6, Height = rasterImage.Height / 6 }.Run(rasterImage);
            }
            int szWidth = rasterImage.ImageWidth;
            int szHeight = rasterImage.ImageHeight;

            try
            {
                // The ratios compare the image to the inner area; e.g. a 100x100 thumbnail and a
                // 400x200 image give rx = 400/98 ≈ 4.08 and ry ≈ 2.04, so the width becomes 98 and
                // the height (int)(200/4.08) = 49.
                double rx = szWidth / (double)(size.Width - 2);

                double ry = szHeight / (double)(size.Height - 2);

                if (rx > ry)
                {
                    szWidth = size.Width - 2;
                    szHeight = (int)(szHeight / rx);
                }
                else if (rx < ry)
                {
                    szHeight = size.Height - 2;
                    szWidth = (int)(szWidth / ry);
                }
                else
                {
                    szWidth = size.Width - 2;
                    szHeight = size.Height - 2;
                }

                // The clamps keep the drawing inside the frame and at least 16x16; e.g. a 1000x10
                // image in a 100x100 thumbnail is drawn at 98x16 instead of 98x0.
                if (szWidth > size.Width - 2)
                    szWidth = size.Width - 2;

                if (szHeight > size.Height - 2)
                    szHeight = size.Height - 2;

                if (szWidth < ThumbsImage.minThumbW)
                    szWidth = ThumbsImage.minThumbW;

                if (szHeight < ThumbsImage.minThumbH)
                    szHeight = ThumbsImage.minThumbH;
            }
            catch { }

            // Centers the image within the inner area, offset by the border; in the 98x49 example
            // X = 1 and Y = (98 - 49) / 2 + 1 = 25.
            int X = (size.Width - 2 - szWidth) / 2 + 1;
            int Y = (size.Height - 2 - szHeight) / 2 + 1;

            Graphics graph = Graphics.FromImage(bmp);

            graph.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

            graph.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;

            graph.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
            graph.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;

            // ToHBitmap creates a GDI bitmap handle and FromHbitmap copies it into a managed
            // image, so the handle is freed with DeleteObject once the drawing is done.
            IntPtr ptr = rasterImage.ToHBitmap();
            System.Drawing.Image gdiImage = System.Drawing.Image.FromHbitmap(ptr);

            graph.DrawImage(gdiImage, new Rectangle(new Point(X, Y), new Size(szWidth, szHeight)));

            DeleteObject(ptr);
            gdiImage.Dispose();
            gdiImage = null;
            graph.Dispose();

            rasterImage.Dispose();

            rasterImage = null;
        }

        /// <summary>
        /// Draws the shell icon of an existing file onto bmp, either centered or inset 3 px from
        /// the bottom-right corner; a missing file, a null bitmap or a failed icon lookup leaves
        /// bmp unchanged.
        /// </summary>
        public static void StampIcon(string filename, ref System.Drawing.Bitmap bmp, bool center)
        {
            if (!File.Exists(filename))
                return;

            if (bmp == null)
                return;

            System.Drawing.Icon icon = null;
            SHFILEINFO info = new SHFILEINFO();
            try
            {
                // Any exception while getting or wrapping the icon is swallowed and leaves icon
                // null, so nothing is drawn.
                SHGetFileInfo(filename, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON);
                icon = System.Drawing.Icon.FromHandle(info.hIcon);
            }
            catch { }

            if (icon != null)
            {
                Graphics graph = Graphics.FromImage(bmp);

                if (center)
                    graph.DrawIcon(icon, bmp.Width / 2 - icon.Width / 2, bmp.Height / 2 - icon.Height / 2);
                else
                    graph.DrawIcon(icon, bmp.Width - icon.Width - 3, bmp.Height - icon.Height - 3);

                graph.Dispose();
                graph = null;

                // Icon.FromHandle does not own the handle, so disposing the managed icon does not
                // free it; DestroyIcon releases the handle that SHGetFileInfo returned.
                icon.Dispose();
                icon = null;

                DestroyIcon(info.hIcon);
            }
        }

        /// <summary>
        /// Shared by every call to CreateThumbBitmapLEAD to serialize the file-existence checks and
        /// the Leadtools page loads; PDF rendering runs outside it.
        /// </summary>
        public static object SyncLock = new object();
    }
}
