// Stand-in for LEADTOOLS' codecs (namespace Leadtools.Codecs): load, save and page count of BMP,
// JPEG (codec CMP), GIF, PNG and multi-page TIFF through System.Drawing (G4 pages and a page inserted
// into an existing TIFF written through libtiff); a PDF page loads rendered
// through the Pdfium.Net SDK's stand-in. Files are opened through managed streams only, so
// MONO_IOMAP maps Windows-style paths.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net;

namespace Leadtools.Codecs
{
    public enum CodecsLoadByteOrder { BgrOrGray }
    public enum CodecsSavePageMode { Append, Insert, Overwrite }

    public class CodecsLoadOptions { public bool AllocateImage { get; set; } }
    public class CodecsOptions { public CodecsLoadOptions Load { get; } = new CodecsLoadOptions(); }

    public class CodecsCodecInformation
    {
        public bool IsPresent { get; set; }
        public string ExtensionList { get; set; }
    }

    public class CodecsImageInfo : IDisposable
    {
        public int TotalPages { get; set; }
        public void Dispose() { }
    }

    public class RasterCodecs : IDisposable
    {
        public static void Startup() { }
        public static void Shutdown() { }

        public CodecsOptions Options { get; } = new CodecsOptions();

        /// <summary>The codecs there are, by name, with their extensions.</summary>
        public CodecsCodecInformation GetCodecInformation(string codec)
        {
            switch (codec)
            {
                case "BMP": return new CodecsCodecInformation { IsPresent = true, ExtensionList = "BMP" };
                case "CMP": return new CodecsCodecInformation { IsPresent = true, ExtensionList = "JPG,JPEG,JPE,JFIF" };
                case "GIF": return new CodecsCodecInformation { IsPresent = true, ExtensionList = "GIF" };
                case "PNG": return new CodecsCodecInformation { IsPresent = true, ExtensionList = "PNG" };
                case "TIF": return new CodecsCodecInformation { IsPresent = true, ExtensionList = "TIF,TIFF" };
                default: return new CodecsCodecInformation { IsPresent = false };
            }
        }

        public CodecsImageInfo GetInformation(string fileName, bool totalPages)
        {
            using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(fileName))))
                return new CodecsImageInfo { TotalPages = PageCount(img) };
        }

        /// <summary>Loads page firstPage (1-based) of the file; the other arguments are not used.</summary>
        public RasterImage Load(string fileName, int bitsPerPixel, CodecsLoadByteOrder order, int firstPage, int lastPage)
        {
            byte[] bytes = File.ReadAllBytes(fileName);
            if (Encoding.ASCII.GetString(bytes, 0, Math.Min(5, bytes.Length)) == "%PDF-")
                return LoadPdfPage(bytes, firstPage);
            using (Image img = Image.FromStream(new MemoryStream(bytes)))
            {
                if (firstPage < 1 || firstPage > PageCount(img)) throw new ArgumentOutOfRangeException("firstPage");
                if (firstPage > 1) img.SelectActiveFrame(FrameDimension.Page, firstPage - 1);
                RasterImageFormat format = RasterImageFormat.Unknown;
                if (img.RawFormat.Guid == ImageFormat.Bmp.Guid) format = RasterImageFormat.Bmp;
                else if (img.RawFormat.Guid == ImageFormat.Gif.Guid) format = RasterImageFormat.Gif;
                else if (img.RawFormat.Guid == ImageFormat.Jpeg.Guid) format = RasterImageFormat.Jpeg;
                else if (img.RawFormat.Guid == ImageFormat.Png.Guid) format = RasterImageFormat.Png;
                else if (img.RawFormat.Guid == ImageFormat.Tiff.Guid) format = TiffTag(img, 259) == 4 ? RasterImageFormat.CcittGroup4 : RasterImageFormat.Tif;
                // libgdiplus hands TIFF pages out as 32-bit; the depth is then read from the TIFF tags.
                int bpp = Image.GetPixelFormatSize(img.PixelFormat);
                if (format == RasterImageFormat.Tif || format == RasterImageFormat.CcittGroup4)
                    bpp = Math.Max(1, TiffTag(img, 258)) * Math.Max(1, TiffTag(img, 277));
                Bitmap bitmap = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.DrawImage(img, 0, 0, img.Width, img.Height);
                return new RasterImage(bitmap, format, bpp);
            }
        }

        /// <summary>
        /// Writes the image in the given format (CcittGroup4: a 1-bit TIFF with CCITT G4 compression).
        /// A TIFF page saved in Insert mode into an existing TIFF goes in before page
        /// firstSavePageNumber (after the last when there are fewer pages); else the file is written anew.
        /// </summary>
        public void Save(RasterImage image, string fileName, RasterImageFormat format, int bitsPerPixel, int firstPage, int lastPage, int firstSavePageNumber, CodecsSavePageMode pageMode)
        {
            bool tiff = format == RasterImageFormat.Tif || format == RasterImageFormat.CcittGroup4;
            if (tiff && pageMode == CodecsSavePageMode.Insert && File.Exists(fileName) && IsTiff(File.ReadAllBytes(fileName)))
            {
                InsertTiffPage(image.Bitmap, format == RasterImageFormat.CcittGroup4, fileName, firstSavePageNumber);
                return;
            }
            using (FileStream stream = File.Create(fileName))
            {
                switch (format)
                {
                    case RasterImageFormat.Bmp: image.Bitmap.Save(stream, ImageFormat.Bmp); break;
                    case RasterImageFormat.Gif: image.Bitmap.Save(stream, ImageFormat.Gif); break;
                    case RasterImageFormat.Jpeg: image.Bitmap.Save(stream, ImageFormat.Jpeg); break;
                    case RasterImageFormat.Png: image.Bitmap.Save(stream, ImageFormat.Png); break;
                    case RasterImageFormat.Tif: image.Bitmap.Save(stream, ImageFormat.Tiff); break;
                    case RasterImageFormat.CcittGroup4: SaveG4(image.Bitmap, stream); break;
                    default: throw new NotSupportedException(format.ToString());
                }
            }
        }

        public void Dispose() { }

        /// <summary>
        /// The PDF page (1-based) rendered on white at 150 dpi, as a 24-bit image of no raster
        /// format (Unknown).
        /// </summary>
        private static RasterImage LoadPdfPage(byte[] bytes, int pageNo)
        {
            using (PdfDocument doc = PdfDocument.Load(bytes))
            {
                PdfPage page = doc.Pages[pageNo - 1];
                int width = (int)Math.Round(page.Width * 150 / 72), height = (int)Math.Round(page.Height * 150 / 72);
                using (PdfBitmap rendered = new PdfBitmap(width, height, true))
                {
                    rendered.FillRect(0, 0, width, height, Color.White);
                    page.Render(rendered, 0, 0, width, height, PageRotate.Normal, RenderFlags.FPDF_ANNOT);
                    // a copy: the rendered pixels are PDFium's and go with it
                    return new RasterImage(new Bitmap(rendered.Image), RasterImageFormat.Unknown, 24);
                }
            }
        }

        private static int PageCount(Image img)
        {
            return img.FrameDimensionsList.Contains(FrameDimension.Page.Guid) ? img.GetFrameCount(FrameDimension.Page) : 1;
        }

        private static int TiffTag(Image img, int id)
        {
            PropertyItem item = img.PropertyItems.FirstOrDefault(i => i.Id == id);
            if (item == null || item.Value.Length < 2) return 0;
            return BitConverter.ToUInt16(item.Value, 0);
        }

        private static bool IsTiff(byte[] bytes)
        {
            string head = Encoding.ASCII.GetString(bytes, 0, Math.Min(4, bytes.Length));
            return head == "II*\0" || head == "MM\0*";
        }

        /// <summary>
        /// The file's pages are read and written again with the new one among them: G4 pages as G4,
        /// the others as 24-bit RGB (LZW).
        /// </summary>
        private void InsertTiffPage(Bitmap page, bool g4, string fileName, int pageNumber)
        {
            List<RasterImage> pages = new List<RasterImage>();
            using (CodecsImageInfo info = GetInformation(fileName, true))
                for (int i = 1; i <= info.TotalPages; i++)
                    pages.Add(Load(fileName, 0, CodecsLoadByteOrder.BgrOrGray, i, i));
            pages.Insert(Math.Max(0, Math.Min(pageNumber - 1, pages.Count)), new RasterImage(page, g4 ? RasterImageFormat.CcittGroup4 : RasterImageFormat.Tif, 24));
            using (FileStream stream = File.Create(fileName))
            {
                IntPtr tif = TIFFFdOpen(dup(stream.SafeFileHandle.DangerousGetHandle().ToInt32()), "pages", "w");
                if (tif == IntPtr.Zero) throw new IOException("TIFFFdOpen");
                for (int i = 0; i < pages.Count; i++)
                {
                    WritePage(tif, pages[i].Bitmap, pages[i].OriginalFormat == RasterImageFormat.CcittGroup4);
                    // the last page's directory is written by TIFFClose
                    if (i < pages.Count - 1) TIFFWriteDirectory(tif);
                }
                TIFFClose(tif);
            }
            foreach (RasterImage loaded in pages)
                if (loaded.Bitmap != page) loaded.Dispose();
        }

        // libgdiplus writes neither 1-bit nor CCITT nor multi-page TIFFs, so those go through libtiff
        // (which libgdiplus itself reads TIFFs with), on a duplicate of the stream's file descriptor.
        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libtiff.so.6")] private static extern IntPtr TIFFFdOpen(int fd, string name, string mode);
        [DllImport("libtiff.so.6")] private static extern int TIFFSetField(IntPtr tif, uint tag, int value);
        [DllImport("libtiff.so.6")] private static extern int TIFFWriteScanline(IntPtr tif, byte[] buf, uint row, ushort sample);
        [DllImport("libtiff.so.6")] private static extern int TIFFWriteDirectory(IntPtr tif);
        [DllImport("libtiff.so.6")] private static extern void TIFFClose(IntPtr tif);

        /// <summary>A 1-bit (dark pixels black, min-is-white) TIFF page with CCITT G4 compression.</summary>
        private static void SaveG4(Bitmap source, FileStream stream)
        {
            IntPtr tif = TIFFFdOpen(dup(stream.SafeFileHandle.DangerousGetHandle().ToInt32()), "G4", "w");
            if (tif == IntPtr.Zero) throw new IOException("TIFFFdOpen");
            WritePage(tif, source, true);
            TIFFClose(tif);
        }

        /// <summary>One page into the open TIFF: 1-bit G4, else 24-bit RGB with LZW compression.</summary>
        private static void WritePage(IntPtr tif, Bitmap source, bool g4)
        {
            int w = source.Width, h = source.Height;
            BitmapData data = source.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] argb = new byte[data.Stride * h];
            Marshal.Copy(data.Scan0, argb, 0, argb.Length);
            source.UnlockBits(data);
            // ImageWidth, ImageLength, BitsPerSample, SamplesPerPixel, Compression (4: G4, 5: LZW), Photometric (0: min-is-white, 2: RGB), RowsPerStrip
            int[,] tags = { { 256, w }, { 257, h }, { 258, g4 ? 1 : 8 }, { 277, g4 ? 1 : 3 }, { 259, g4 ? 4 : 5 }, { 262, g4 ? 0 : 2 }, { 278, h } };
            for (int i = 0; i < tags.GetLength(0); i++) TIFFSetField(tif, (uint)tags[i, 0], tags[i, 1]);
            byte[] row = new byte[g4 ? (w + 7) / 8 : w * 3];
            for (int y = 0; y < h; y++)
            {
                Array.Clear(row, 0, row.Length);
                for (int x = 0; x < w; x++)
                {
                    int i = y * data.Stride + x * 4;
                    if (!g4)
                        for (int c = 0; c < 3; c++) row[x * 3 + c] = argb[i + 2 - c];
                    else if (argb[i] + argb[i + 1] + argb[i + 2] < 384) row[x / 8] |= (byte)(0x80 >> (x % 8));
                }
                TIFFWriteScanline(tif, row, (uint)y, 0);
            }
        }
    }
}
