/*
 * Tests drive an ImageControl hosted in a shown form, reaching its private viewer, toolbar items
 * and handlers through reflection so that clicks, drags and typed zoom values arrive the way the
 * control would receive them. Each test builds its input files in its own export folder, shows one
 * page with ShowContent, then checks the viewer's scale, size or scroll position, the status text,
 * or the files that Save writes. Codecs are initialised in the constructor before any page is
 * shown, and Dispose closes the form and removes the folder. Printing, the codec table and
 * thumbnails are checked through LEADUtils and ThumbsImage directly.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace FenroMex.Tests
{
    public class ImageControlTests : IDisposable
    {
        /// <summary>
        /// The fixed 600x400 client size gives the viewer the same client size on every run, which
        /// zoom to width, zoom all and zoom to selection all depend on.
        /// </summary>
        private Form form = new Form { ClientSize = new Size(600, 400) };
        private ImageControl control = new ImageControl { Dock = DockStyle.Fill };
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own export folder and
        /// Dispose removes only that one.
        /// </summary>
        private string dir = Utils.GetTempPathExport();

        public ImageControlTests()
        {
            // Codecs must be ready before ShowContent, and Show with DoEvents lets the form create
            // handles and lay out so the viewer has its real client size before any test measures
            // it.
            LEADUtils.InitCodecs();
            form.Controls.Add(control);
            form.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            form.Dispose();
            Utils.RemoveFolder(dir);
        }

        /// <summary>
        /// The colour of a TIFF page built with grey level 64, used to recognise where such a page
        /// was drawn.
        /// </summary>
        private static readonly int Grey = Color.FromArgb(64, 64, 64).ToArgb();
        /// <summary>
        /// The binding flags every reflection helper uses to reach private instance members.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        // A new file's name in the temp folder (a Windows-style path under Mono).
        private string TempFile(string ext)
        {
            // A GUID name keeps files distinct, so one test can make several files with the same
            // extension.
            return Path.Combine(dir, Guid.NewGuid() + ext);
        }

        // A new file in the temp folder with the bytes.
        private string Write(string ext, byte[] bytes)
        {
            string file = TempFile(ext);
            File.WriteAllBytes(file, bytes);
            return file;
        }

        // An image file, 400x300 of one colour.
        private string MakeImage(string ext, ImageFormat format, Color color)
        {
            return Write(ext, TestFiles.Image(400, 300, color, format));
        }

        // A TIFF file, page n 400+100n x 300+50n of the grey level (-1: a white 1-bit CCITT G4 page).
        private string MakeTiff(params int[] greys)
        {
            // For example, MakeTiff(0, 64, 128) gives pages of 400x300 at grey 0, 500x350 at grey
            // 64 and 600x400 at grey 128, because n counts from 0 here.
            return Write(".tif", TestFiles.Tiff(greys.Select((grey, n) => (400 + 100 * n, 300 + 50 * n, grey)).ToArray()));
        }

        private static Bitmap Saved(string file)
        {
            // Reading the bytes into a MemoryStream keeps the Bitmap from holding the file open,
            // so a later Save can overwrite the same path and the folder can be removed.
            return new Bitmap(new MemoryStream(File.ReadAllBytes(file)));
        }

        /// <summary>
        /// PageNo is 1-based: page 2 of MakeTiff(0, 64, 128) shows as 500x350, the second page.
        /// </summary>
        private static Content Page(string file, int pageNo)
        {
            Content content = new Content(file, null);
            content.SetFilename(file);
            content.PageNo = pageNo;
            content.ContentTypeInfo = ContentTypeEnum.Image;
            return content;
        }

        /// <summary>
        /// Read through reflection on every access, so it always returns the viewer the control
        /// currently holds.
        /// </summary>
        private ImageViewer Viewer { get { return (ImageViewer)typeof(ImageControl).GetProperty("Viewer", Private).GetValue(control); } }

        private T Item<T>(string name)
        {
            // A misspelt name makes GetField return null, and the call then throws
            // NullReferenceException instead of failing an assertion.
            return (T)typeof(ImageControl).GetField(name, Private).GetValue(control);
        }

        // A mouse click on the toolbar button, as the toolbar gets it.
        private void Click(string button)
        {
            // Bounds are in toolbar coordinates, and the point 5 pixels inside the button's corner
            // lies on the button.
            Rectangle at = Item<ToolStripButton>(button).Bounds;
            // Move, down and up are sent in that order, as a real click reaches the ToolStrip, so
            // it finds the item under the point before the button goes down; DoEvents then runs
            // any queued work.
            foreach (string name in new[] { "OnMouseMove", "OnMouseDown", "OnMouseUp" })
                typeof(ToolStrip).GetMethod(name, Private).Invoke(Item<ToolStrip>("toolBar"), new object[] { new MouseEventArgs(MouseButtons.Left, 1, at.X + 5, at.Y + 5, 0) });
            Application.DoEvents();
        }

        // Typed into the zoom box, then Enter.
        private void Type(string text)
        {
            Item<ToolStripComboBox>("tbZoom").Text = text;
            // The handler is called directly with a null sender, so only its Enter path is
            // exercised, not the combo box's own key handling.
            typeof(ImageControl).GetMethod("tbZoom_KeyDown", Private).Invoke(control, new object[] { null, new KeyEventArgs(Keys.Return) });
        }

        // The mouse as the viewer gets it: button down at one client point, moved, released at another.
        private void Drag(Point from, Point to)
        {
            // The move jumps straight to the end point, so a drag has a single step, and equal
            // points make a plain click.
            foreach (var (name, at) in new[] { ("OnMouseDown", from), ("OnMouseMove", to), ("OnMouseUp", to) })
                typeof(Control).GetMethod(name, Private).Invoke(Viewer, new object[] { new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0) });
        }

        [Fact]
        public void ShowContentShowsATiffPageAndEachFormat()
        {
            string tiff = MakeTiff(0, 64, 128);
            Assert.True(control.ShowContent(Page(tiff, 2)));
            Assert.Equal(new Size(500, 350), new Size(Viewer.Image.ImageWidth, Viewer.Image.ImageHeight));
            Assert.True(control.SaveIsReady() && Item<ToolStripButton>("tbZoomIn").Enabled);
            foreach (var (ext, format) in new[] { (".png", ImageFormat.Png), (".jpg", ImageFormat.Jpeg), (".bmp", ImageFormat.Bmp), (".gif", ImageFormat.Gif) })
                Assert.True(control.ShowContent(Page(MakeImage(ext, format, Color.Red), 0)), ext);

            // Showing null succeeds and empties the control, which is why saving and zooming turn
            // off.
            Assert.True(control.ShowContent(null));
            Assert.False(control.SaveIsReady() || Item<ToolStripButton>("tbZoomIn").Enabled);
            // A file that does not exist makes ShowContent return false.
            Assert.False(control.ShowContent(Page("missing.png", 1)));
        }

        [Fact]
        public void APdfPageShowsRenderedAndSavesAsJpeg()
        {
            string pdf = Write(".pdf", TestFiles.Pdf(true, false));
            string target = TempFile(".out");
            Func<int, double> shown = pageNo =>
            {
                Assert.True(control.ShowContent(Page(pdf, pageNo)));
                control.Save(target);
                using (Bitmap saved = Saved(target))
                {
                    // A PDF page has no image format of its own, so Save writes it as JPEG.
                    Assert.Equal(ImageFormat.Jpeg.Guid, saved.RawFormat.Guid);
                    return saved.GetPixel(saved.Width / 2, saved.Height / 2).GetBrightness();
                }
            };
            // The centre pixel's brightness tells page 1, which is dark, from page 2, which is
            // light.
            Assert.True(shown(1) < 0.1);
            Assert.True(shown(2) > 0.9);
        }

        [Fact]
        public void ToolbarRotatesAndZooms()
        {
            control.ShowContent(Page(MakeImage(".png", ImageFormat.Png, Color.Red), 1));
            // Rotating clockwise swaps the 400x300 image to 300 wide; 180 degrees keeps 300, and
            // counter-clockwise brings it back to 400.
            Click("tbRotateCW");
            Assert.Equal(300, Viewer.Image.ImageWidth);
            Click("tbRotate180");
            Click("tbRotateCCW");
            Assert.Equal(400, Viewer.Image.ImageWidth);

            Click("tbZoom11");
            Assert.True(Item<ToolStripButton>("tbZoom11").Checked);
            // Zooming in multiplies the scale by 1.1 from 1:1, and zooming out divides it back to
            // 1.0.
            Click("tbZoomIn");
            Assert.Equal(1.1, Viewer.ScaleFactor, 3);
            Click("tbZoomOut");
            Assert.Equal(1.0, Viewer.ScaleFactor, 3);
            Click("tbZoomWidth");
            Assert.True(Item<ToolStripButton>("tbZoomWidth").Checked && !Item<ToolStripButton>("tbZoom11").Checked);
            // Fitted to the width, the 400x300 image is taller than the viewer, so a vertical
            // scroll bar can take its width; the range allows for that plus one pixel of rounding.
            Assert.InRange(Viewer.PhysicalViewRectangle.Width, Viewer.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 1, Viewer.ClientSize.Width);
            Click("tbZoomAll");
            Assert.True(Item<ToolStripButton>("tbZoomAll").Checked);
            Assert.True(Viewer.PhysicalViewRectangle.Height <= Viewer.ClientSize.Height && Viewer.ScaleFactor <= 1);

            // Choosing a list item applies the zoom at once, without Enter.
            Item<ToolStripComboBox>("tbZoom").SelectedItem = "200 %";
            Assert.Equal(2.0, Viewer.ScaleFactor, 3);
            // A typed number without a percent sign is accepted, and the box is rewritten in the
            // list's "150 %" form.
            Type("150");
            Assert.Equal(1.5, Viewer.ScaleFactor, 3);
            Assert.Equal("150 %", Item<ToolStripComboBox>("tbZoom").Text);

            // Centred, from a fit mode: the mode turns Normal and the step starts from the fitted scale.
            Viewer.CenterMode = CenterModeEnum.Both;
            Click("tbZoomAll");
            double fit = Viewer.CurrentXScaleFactor;
            Click("tbZoomIn");
            Assert.Equal(ZoomModeEnum.Normal, Viewer.ZoomMode);
            Assert.Equal(fit * 1.1, Viewer.CurrentXScaleFactor, 2);
        }

        [Fact]
        public void SelectionZoomsAndMagnifiesAndTheStatusGivesImagePixels()
        {
            control.ShowContent(Page(MakeImage(".png", ImageFormat.Png, Color.Red), 1));
            string status = null;
            control.OnStatus += s => status = s;
            Item<ToolStripComboBox>("tbZoom").SelectedItem = "200 %";
            // At 200 % with no scrolling, client point (60, 80) lies over image pixel (30, 40),
            // which the status reports as "30x40".
            Drag(new Point(60, 80), new Point(60, 80));
            Assert.Equal("30x40", status);

            Click("tbSelect");
            // The magnifier stays disabled until a selection exists.
            Assert.False(Item<ToolStripButton>("tbMagnifier").Enabled);
            // At 200 % the drag from (20, 20) to (220, 120) halves to an image rectangle at (10,
            // 10) of 100x50, which the magnifier then shows.
            Drag(new Point(20, 20), new Point(220, 120));
            Assert.True(Item<ToolStripButton>("tbMagnifier").Enabled && Item<ToolStripButton>("tbZoomSelection").Enabled);

            Click("tbMagnifier");
            ImageControlMagnifier magnifier = Application.OpenForms.OfType<ImageControlMagnifier>().Single();
            Assert.Equal(new Rectangle(10, 10, 100, 50), magnifier.Rectangle);
            Assert.Equal(new Size(100, 50), magnifier.Controls.OfType<PictureBox>().Single().Image.Size);
            magnifier.Close();
            Assert.Empty(Application.OpenForms.OfType<ImageControlMagnifier>());

            Click("tbZoomSelection");
            Size view = Viewer.ClientSize;
            // Zoom to selection fits the 100x50 rectangle to the viewer, so the scale is the
            // smaller of the width and height ratios.
            Assert.Equal(Math.Min(view.Width / 100.0, view.Height / 50.0), Viewer.ScaleFactor, 2);
            // The selection's centre, (10 + 50, 10 + 25) = (60, 35), must land within 3 pixels of
            // the viewer's horizontal centre.
            PointF centre = new Leadtools.WinForms.Transformer(Viewer.Transform).PointToPhysical(new PointF(60, 35));
            Assert.InRange(centre.X, view.Width / 2 - 3, view.Width / 2 + 3);

            Click("tbPan");
            Assert.False(Item<ToolStripButton>("tbMagnifier").Enabled);
            Point scroll = Viewer.ScrollPosition;
            // A pan drag of (-50, -20) must change ScrollPosition by exactly that offset.
            Drag(new Point(200, 200), new Point(150, 180));
            Assert.Equal(new Point(scroll.X - 50, scroll.Y - 20), Viewer.ScrollPosition);

            // At 200 % panned by 150 pixels, the image point (100, 100) lies under the client point (50, 50).
            Type("200");
            Viewer.ScrollPosition = Point.Empty;
            // Starting from zero, this pan moves the scroll by 150 both ways before the click
            // reads the status.
            Drag(new Point(300, 300), new Point(150, 150));
            Drag(new Point(50, 50), new Point(50, 50));
            Assert.Equal("100x100", status);
            Assert.Equal(new Point(50, 50), Viewer.ImagePointToCoord(new Point(100, 100)));
        }

        [Fact]
        public void ZoomStopsAtItsLimitsAndTypedPercentMustBeAbove10UpTo1000()
        {
            control.ShowContent(Page(MakeImage(".png", ImageFormat.Png, Color.Red), 1));
            // Sixty steps of 1.1 would reach about 304, so the range shows the zoom stops at an
            // upper limit between 30 and 33.
            for (int i = 0; i < 60; i++) Click("tbZoomIn");
            Assert.InRange(Viewer.ScaleFactor, 30.0, 33.0);
            // Ninety steps down likewise stop at a lower limit between 0.09 and 0.1.
            for (int i = 0; i < 90; i++) Click("tbZoomOut");
            Assert.InRange(Viewer.ScaleFactor, 0.09, 0.1);

            Type("1000");
            Assert.Equal(10.0, Viewer.ScaleFactor, 3);
            // "10" is not above 10, "1001" is above 1000 and "abc" is not a number, so each is
            // ignored and the scale stays at 10.0.
            foreach (string ignored in new[] { "10", "1001", "abc" })
            {
                Type(ignored);
                Assert.Equal(10.0, Viewer.ScaleFactor, 3);
            }
            // A decimal value with a percent sign is accepted, so 10.5 % gives 0.105.
            Type("10.5 %");
            Assert.Equal(0.105, Viewer.ScaleFactor, 3);
        }

        [Fact]
        public void SaveWritesThePageInItsFormatElseG4For1BitElseJpeg()
        {
            string target = TempFile(".out");
            control.ShowContent(Page(MakeImage(".png", ImageFormat.Png, Color.Red), 1));
            control.Save(target);
            using (Image saved = Saved(target)) Assert.Equal(ImageFormat.Png.Guid, saved.RawFormat.Guid);

            // Page 2 of a two-page TIFF is saved as a TIFF of that page alone, 500x350.
            control.ShowContent(Page(MakeTiff(0, 64), 2));
            control.Save(target);
            using (Image saved = Saved(target))
            {
                Assert.Equal(ImageFormat.Tiff.Guid, saved.RawFormat.Guid);
                Assert.Equal(new Size(500, 350), saved.Size);
            }

            control.ShowContent(Page(MakeTiff(-1), 1));
            control.Save(target);
            using (Bitmap saved = Saved(target))
            {
                // Joining the two property items' raw values lets one comparison check the
                // compression and the bit depth together.
                Assert.Equal(new byte[] { 4, 0, 1, 0 }, saved.GetPropertyItem(259).Value.Concat(saved.GetPropertyItem(258).Value));
                Assert.Equal(Color.White.ToArgb(), saved.GetPixel(200, 150).ToArgb());
            }

            // A 1x1 icon: a format the codecs do not name.
            string icon = TempFile(".ico");
            File.WriteAllBytes(icon, new byte[] { 0, 0, 1, 0, 1, 0, 1, 1, 0, 0, 1, 0, 32, 0, 48, 0, 0, 0, 22, 0, 0, 0, 40, 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 1, 0, 32 }.Concat(new byte[33]).ToArray());
            control.ShowContent(Page(icon, 1));
            control.Save(target);
            using (Image saved = Saved(target)) Assert.Equal(ImageFormat.Jpeg.Guid, saved.RawFormat.Guid);

            // A page saved into its own TIFF goes in at its number; the document's pages stay.
            string doc = MakeTiff(0, 64, 128);
            control.ShowContent(Page(doc, 2));
            // The document's pages are 400x300, 500x350 and 600x400, and the saved page 2 goes in
            // at position 2, so the file ends with four frames in this order.
            control.Save(doc);
            using (Bitmap saved = Saved(doc))
                Assert.Equal(new[] { new Size(400, 300), new Size(500, 350), new Size(500, 350), new Size(600, 400) },
                    Enumerable.Range(0, saved.GetFrameCount(FrameDimension.Page)).Select(i => { saved.SelectActiveFrame(FrameDimension.Page, i); return saved.Size; }));
        }

        [Fact]
        public void PrintFileAndPrintImageDrawOntoThePage()
        {
            // A page as the print controller hands it out (Mono's preview controller wants an installed printer).
            PrintDocument document = new PrintDocument();
            Bitmap page = new Bitmap(850, 1100);
            using (Graphics g = Graphics.FromImage(page))
            {
                // Margins of 650x900 at (100, 100) on an 850x1100 page.
                PrintPageEventArgs e = new PrintPageEventArgs(g, new Rectangle(100, 100, 650, 900), new Rectangle(0, 0, 850, 1100), document.DefaultPageSettings);
                LEADUtils.PrintFile(document, MakeTiff(0, 64), 2, e);
                LEADUtils.PrintImage(document, Saved(MakeImage(".png", ImageFormat.Png, Color.Red)), "caption", e);
            }
            // page 2 (500x350) fitted to the page's width and centred, then PrintImage's image at (50, 50)
            Assert.Equal(Grey, page.GetPixel(425, 550).ToArgb());
            // Fitted to the full 850 width, the 500x350 page scales by 1.7 to 595 high, centred
            // from about 252 to 848, so (2, 260) is inside it and (425, 240) lies above it.
            Assert.Equal(Grey, page.GetPixel(2, 260).ToArgb());
            Assert.NotEqual(Grey, page.GetPixel(425, 240).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), page.GetPixel(55, 55).ToArgb());
        }

        [Fact]
        public void CodecTableAndLicenceCalls()
        {
            // The table's order is fixed, not only its contents.
            Assert.Equal("BMP,JPG,JPEG,JPE,JFIF,GIF,PNG,TIF,TIFF", string.Join(",", LEADUtils.LEADSupportedCodecs.Select(c => c.Extension)));
            string ext = "TIFF";
            // A known extension, in any case and with or without a dot, is accepted whatever the
            // content type, and ext is rewritten in lower case with a leading dot.
            Assert.True(LEADUtils.IsLEADSupportedCodec("application/x-unknown", ref ext));
            Assert.Equal(".tiff", ext);
            ext = ".xyz";
            // An unknown extension is rejected and left as it was.
            Assert.False(LEADUtils.IsLEADSupportedCodec(null, ref ext));
            Assert.Equal(".xyz", ext);

            // FreeCodecs empties the table and clears Codecs; InitCodecs restores them for the
            // rest of the test.
            LEADUtils.FreeCodecs();
            Assert.Empty(LEADUtils.LEADSupportedCodecs);
            Assert.Null(LEADUtils.Codecs);
            LEADUtils.InitCodecs();

            LEADSupport.Unlock(true);
            Assert.True(Leadtools.RasterSupport.IsLocked(Leadtools.RasterSupportType.Kernel));
            Assert.False(LEADSupport.KernelExpired);
        }

        [Fact]
        public void ThumbnailIsTheScaledPage()
        {
            // Page 2 is grey 64 throughout, so the thumbnail's centre shows Grey whatever the
            // scaling.
            using (Bitmap thumb = ThumbsImage.CreateThumbBitmapLEAD(Page(MakeTiff(0, 64), 2), new Size(100, 100), null))
                Assert.Equal(Grey, thumb.GetPixel(50, 50).ToArgb());
        }
    }
}
