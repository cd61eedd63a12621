// Stand-in for the Pdfium.Net SDK (Patagames.Pdf, .Net, .Enums): only the members FenroMex and the
// LEADTOOLS stand-in call (PdfDocument, its pages and their size, PdfBitmap, PageRotate,
// RenderFlags), done through PDFium's C API in libpdfium.so from the NuGet package
// bblanchon.PDFium.Linux, which the build copies beside this assembly.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Patagames.Pdf
{
    // PDFium's C API; PDFium is not thread-safe, so every call is made under SyncLock.
    internal static class Pdfium
    {
        private const string Lib = "pdfium";

        internal static readonly object SyncLock = new object();
        private static bool initialized;

        internal static void Init()
        {
            lock (SyncLock)
            {
                if (!initialized)
                {
                    FPDF_InitLibrary();
                    initialized = true;
                }
            }
        }

        [DllImport(Lib)] internal static extern void FPDF_InitLibrary();
        [DllImport(Lib)] internal static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string password);
        [DllImport(Lib)] internal static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport(Lib)] internal static extern uint FPDF_GetLastError();
        [DllImport(Lib)] internal static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport(Lib)] internal static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
        [DllImport(Lib)] internal static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Lib)] internal static extern int FPDF_GetPageSizeByIndex(IntPtr document, int index, out double width, out double height);
        [DllImport(Lib)] internal static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotate, int flags);
        [DllImport(Lib)] internal static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
        // color is FPDF_DWORD, an unsigned long: 64 bits on Linux x64 and arm64
        [DllImport(Lib)] internal static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, ulong color);
        [DllImport(Lib)] internal static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
        [DllImport(Lib)] internal static extern int FPDFBitmap_GetStride(IntPtr bitmap);
        [DllImport(Lib)] internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    }
}

namespace Patagames.Pdf.Enums
{
    public enum PageRotate
    {
        Normal = 0
    }

    [Flags]
    public enum RenderFlags
    {
        FPDF_ANNOT = 0x01
    }
}

namespace Patagames.Pdf.Net
{
    using Patagames.Pdf.Enums;

    public class PdfDocument : IDisposable
    {
        private GCHandle data;
        internal IntPtr Handle;

        private PdfDocument(byte[] buffer)
        {
            Pdfium.Init();
            // PDFium reads the bytes while the document lives: they stay pinned until Dispose
            data = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            lock (Pdfium.SyncLock)
            {
                Handle = Pdfium.FPDF_LoadMemDocument(data.AddrOfPinnedObject(), buffer.Length, null);
                if (Handle == IntPtr.Zero)
                {
                    uint error = Pdfium.FPDF_GetLastError();
                    data.Free();
                    // Load, page-size and page-load failures in this stub throw a plain Exception
                    // carrying PDFium's error number, where the Pdfium.Net SDK throws its own
                    // exception types.
                    throw new Exception("PDF load failed, PDFium error " + error);
                }
            }
            Pages = new PdfPageCollection(this);
        }

        /// <summary>
        /// Only this byte-array overload exists in this stub and no password is ever passed, so
        /// encrypted files fail to load; the Pdfium.Net SDK also loads from files and streams and
        /// accepts a password.
        /// </summary>
        public static PdfDocument Load(byte[] buffer)
        {
            return new PdfDocument(buffer);
        }

        public PdfPageCollection Pages { get; private set; }

        public void Dispose()
        {
            lock (Pdfium.SyncLock)
            {
                if (Handle != IntPtr.Zero)
                {
                    Pdfium.FPDF_CloseDocument(Handle);
                    Handle = IntPtr.Zero;
                    data.Free();
                }
            }
        }
    }

    public class PdfPageCollection
    {
        private PdfDocument doc;

        internal PdfPageCollection(PdfDocument doc)
        {
            this.doc = doc;
        }

        public int Count
        {
            get { lock (Pdfium.SyncLock) return Pdfium.FPDF_GetPageCount(doc.Handle); }
        }

        public PdfPage this[int index]
        {
            get
            {
                if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException("index");
                return new PdfPage(doc, index);
            }
        }
    }

    public class PdfPage
    {
        private PdfDocument doc;
        private int index;

        internal PdfPage(PdfDocument doc, int index)
        {
            this.doc = doc;
            this.index = index;
        }

        /// <summary>The page's width in points (1/72 inch).</summary>
        public float Width { get { return Size().Width; } }

        /// <summary>The page's height in points.</summary>
        public float Height { get { return Size().Height; } }

        private SizeF Size()
        {
            double width, height;
            lock (Pdfium.SyncLock)
                if (Pdfium.FPDF_GetPageSizeByIndex(doc.Handle, index, out width, out height) == 0)
                    throw new Exception("PDF page size failed, PDFium error " + Pdfium.FPDF_GetLastError());
            return new SizeF((float)width, (float)height);
        }

        public void Render(PdfBitmap bitmap, int x, int y, int width, int height, PageRotate rotate, RenderFlags flags)
        {
            lock (Pdfium.SyncLock)
            {
                IntPtr page = Pdfium.FPDF_LoadPage(doc.Handle, index);
                if (page == IntPtr.Zero) throw new Exception("PDF page load failed, PDFium error " + Pdfium.FPDF_GetLastError());
                try
                {
                    Pdfium.FPDF_RenderPageBitmap(bitmap.Handle, page, x, y, width, height, (int)rotate, (int)flags);
                }
                finally
                {
                    Pdfium.FPDF_ClosePage(page);
                }
            }
        }
    }

    public class PdfBitmap : IDisposable
    {
        internal IntPtr Handle;
        private Bitmap image;

        public PdfBitmap(int width, int height, bool useAlphaChannel)
        {
            Pdfium.Init();
            lock (Pdfium.SyncLock)
            {
                Handle = Pdfium.FPDFBitmap_Create(width, height, useAlphaChannel ? 1 : 0);
                if (Handle == IntPtr.Zero) throw new OutOfMemoryException("FPDFBitmap_Create");
                // PDFium's BGRA (or BGRx) buffer, shared by the Bitmap
                image = new Bitmap(width, height, Pdfium.FPDFBitmap_GetStride(Handle),
                    useAlphaChannel ? PixelFormat.Format32bppArgb : PixelFormat.Format32bppRgb, Pdfium.FPDFBitmap_GetBuffer(Handle));
            }
        }

        public Image Image { get { return image; } }

        public void FillRect(int left, int top, int width, int height, Color color)
        {
            lock (Pdfium.SyncLock)
                Pdfium.FPDFBitmap_FillRect(Handle, left, top, width, height, (uint)color.ToArgb());
        }

        public void Dispose()
        {
            lock (Pdfium.SyncLock)
            {
                if (image != null) image.Dispose();
                image = null;
                if (Handle != IntPtr.Zero) Pdfium.FPDFBitmap_Destroy(Handle);
                Handle = IntPtr.Zero;
            }
        }
    }
}
