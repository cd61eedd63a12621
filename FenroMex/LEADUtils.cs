/*
 * Holds process-wide LEADTOOLS codec state: one shared RasterCodecs instance, the assembly's
 * directory, and a list of the file extensions the codecs support, each paired with its registry
 * MIME type. InitCodecs must run before the other members. It unlocks the toolkit, starts
 * RasterCodecs, asks for the information of each codec named in its file list and records every
 * extension found. FreeCodecs undoes this. IsLEADSupportedCodec searches the list by content type
 * and then by extension. PrintImage and PrintFile draw one page inside a PrintDocument page event.
 */
using Microsoft.Win32;
using FenroMex;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using FenroMex.Services;

namespace FenroMex
{
    public class LEADUtils
    {
        /// <summary>
        /// The static fields are shared by every caller and stay null until InitCodecs runs.
        /// </summary>
        static private RasterCodecs _Codecs;
        static private List<LEADSupportedCodec> _LEADSupportedCodecs;
        static private string _Dir;

        static public RasterCodecs Codecs
        {
            get
            {
                return _Codecs;
            }
        }

        /// <summary>
        /// The list is null before InitCodecs, and IsLEADSupportedCodec searches it whenever a
        /// content type or an extension is given.
        /// </summary>
        static public List<LEADSupportedCodec> LEADSupportedCodecs { get { return _LEADSupportedCodecs; } }
        static public String Dir { get { return _Dir; } }
        
        static public void InitCodecs()
        {
            _Dir = Path.GetDirectoryName(new Uri(typeof(LEADUtils).Assembly.CodeBase).LocalPath);

            // Only these names are used, to work out codec names. The files themselves are not
            // loaded or checked for existence here.
            string[] files = {  "Leadtools.Codecs.Abc.dll",
                                "Leadtools.Codecs.Bmp.dll",
                                "Leadtools.Codecs.Cmp.dll",
                                "Leadtools.Codecs.Cmw.dll",
                                "Leadtools.Codecs.Fax.dll",
                                "Leadtools.Codecs.Gif.dll",
                                "Leadtools.Codecs.J2k.dll",
                                "Leadtools.Codecs.Jb2.dll",
                                "Leadtools.Codecs.Jbg.dll",
                                "Leadtools.Codecs.Pcx.dll",
                                "Leadtools.Codecs.Png.dll",
                                "Leadtools.Codecs.Psd.dll",
                                "Leadtools.Codecs.Tif.dll",
                                "Leadtools.Codecs.xps.dll",
                            };
  
            _LEADSupportedCodecs = new List<LEADSupportedCodec>();

            // Must come before RasterCodecs.Startup. Passing false skips the IsLocked queries.
            LEADSupport.Unlock(false);
            
            RasterCodecs.Startup();

            _Codecs = new RasterCodecs();

            foreach (string f in files)
            {
                String codec = Path.GetFileNameWithoutExtension(f);

                if (codec.StartsWith("Leadtools.Codecs", StringComparison.InvariantCultureIgnoreCase))
                {
                    CodecsCodecInformation ctype;
                    try
                    {
                        // "Leadtools.Codecs.Tif.dll" loses ".dll" to become
                        // "Leadtools.Codecs.Tif"; its last extension ".Tif" is then upper-cased
                        // and stripped of the dot to give "TIF".
                        codec = Path.GetExtension(codec).ToUpper().TrimStart(new char[] { '.' });
                        ctype = _Codecs.GetCodecInformation(codec);
                    }
                    catch 
                    {
                        // A codec whose information can't be read is skipped and adds no entries.
                        continue;
                    }

                    // ExtensionList is comma-separated. A codec that is not present, or that lists
                    // no extensions, adds nothing.
                    if (ctype.IsPresent && !string.IsNullOrEmpty(ctype.ExtensionList))
                    {
                        // Each extension gets its own entry. Entries from different codecs can
                        // repeat an extension, and Find returns the first one.
                        foreach (string x in ctype.ExtensionList.Split(new char[] { ','}))
                        {
                            string contentType = null;
                            try
                            {
                                // Reads the "Content Type" value under HKEY_CLASSES_ROOT\.ext. A
                                // missing key or value, or a registry error, leaves contentType
                                // null, and the entry is still added but can only be matched by
                                // extension.
                                using (RegistryKey keyRoot = Registry.ClassesRoot.OpenSubKey("." +  x.ToLower(), false))
                                    contentType = keyRoot?.GetValue("Content Type")?.ToString();
                            }
                            catch { }

                            LEADSupportedCodec c = new LEADSupportedCodec();
                            c.Extension = x;
                            c.ContentType = contentType;

                            _LEADSupportedCodecs.Add(c);
                        }
                    }

 
                }
            }

        }

        /// <summary>
        /// Can be called even if InitCodecs never ran. Shutdown runs only when a RasterCodecs
        /// instance existed, which pairs it with Startup. Afterwards the list is empty but not
        /// null.
        /// </summary>
        static public void FreeCodecs()
        {
            if (_LEADSupportedCodecs != null)
                _LEADSupportedCodecs.Clear();

            if(_Codecs != null)
            {
                _Codecs.Dispose();
                _Codecs = null;
                RasterCodecs.Shutdown();
            }
        }

        /// <summary>
        /// Content type is tried first, and extension only when no content type matches. On success
        /// the extension is rewritten to the matched entry's extension in lower case with a leading
        /// dot; on failure it is left unchanged. Example: with a null contentType and extension
        /// "TIF", extnodot "TIF" matches an entry "tif" in any case, the extension becomes ".tif"
        /// and the method returns true.
        /// </summary>
        static public bool IsLEADSupportedCodec (string contentType, ref string extension)
        {
            LEADSupportedCodec codec = null;
 
            if (!string.IsNullOrEmpty(contentType))
            {
                codec = LEADSupportedCodecs.Find(delegate (LEADSupportedCodec lc) 
                {
                    return lc.ContentType != null && lc.ContentType.Equals(contentType, StringComparison.InvariantCultureIgnoreCase);
                });
            }

            if (codec == null && !string.IsNullOrEmpty(extension))
            {
                string extnodot = extension.TrimStart(new char[] { '.'});
                codec = LEADSupportedCodecs.Find(delegate (LEADSupportedCodec lc)
                {
                    return lc.Extension != null && lc.Extension.Equals(extnodot, StringComparison.InvariantCultureIgnoreCase);
                });
            }


            if (codec != null)
            {
                extension = "." + codec.Extension.ToLower();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Draws the image unscaled at its pixel size, with its top-left corner at (50,50), then
        /// draws the text 20 units below the image. A 300-pixel-high image puts the text at y = 50
        /// + 300 + 20 = 370; with no image the text goes at y = 70.
        /// </summary>
        static public void PrintImage(PrintDocument document, Image img, string txt, PrintPageEventArgs e)
        {
            int pos = 50;

            if (img != null)
            {
                e.Graphics.DrawImage(img, 50, 50);
                pos += img.Height;
            }

            if (!string.IsNullOrEmpty(txt))
            {
                // The font is created for each call and disposed right after drawing.
                using (Font font = new Font(FontFamily.GenericSansSerif,20.0F))
                    e.Graphics.DrawString(txt, font, Brushes.Black, 50, pos + 20);
            }

        }

        /// <summary>
        /// Opens its own RasterCodecs instead of the shared Codecs and disposes it afterwards. The
        /// page is scaled to fit, centred, and placed without regard to margins.
        /// </summary>
        static public void PrintFile(PrintDocument document, string filename, int pageNo, PrintPageEventArgs e)
        {         
            using (RasterCodecs codecs = new RasterCodecs())
            {
                // Page numbers are 1-based, so 0 is read as page 1. Only that single page is
                // loaded.
                pageNo = pageNo == 0 ? 1 : pageNo;
                using (RasterImage img = codecs.Load(filename, 0, Leadtools.Codecs.CodecsLoadByteOrder.BgrOrGray, pageNo, pageNo))
                {
                    RasterImagePrinter printer = new RasterImagePrinter();

                    printer.PrintDocument = document;
                    printer.SizeMode = Leadtools.RasterPaintSizeMode.FitAlways;
                    printer.HorizontalAlignMode = Leadtools.RasterPaintAlignMode.Center;
                    printer.VerticalAlignMode = Leadtools.RasterPaintAlignMode.Center;
                    printer.UseDpi = true;
                    printer.ImageRectangle = System.Drawing.Rectangle.Empty;
                    printer.PageRectangle = RectangleF.Empty;
                    printer.UseMargins = false;
                    // Page 1 refers to the loaded image, which holds only the requested page.
                    printer.Print(img, 1, e);
                    printer.PrintDocument = null;
   
                }
            }
        }
    }
}
