/*
 * Drives the viewer control on a real, shown Form. Each test writes generated images, TIFF, ZIP,
 * PDF or list files into a folder of its own, hosts the viewer on them and pumps the message loop
 * until thumbnails and the shown page settle. It then checks pixel colours, selection, commands
 * and status text. The form and folder belong to one test instance and are released in Dispose, so
 * a test that swaps the form must leave the newest one in the field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FenroMex.Tests
{
    public class ViewerControlTests : IDisposable
    {
        /// <summary>
        /// Tests that need a fresh window dispose this one and store a new Form here, so Dispose
        /// always reaches the last one created.
        /// </summary>
        private Form form = new Form { ClientSize = new Size(800, 600) };
        // Relative, as the README's start command takes it (a list's child in the temp folder would begin with "/").
        private string dir = Directory.CreateDirectory("ViewerControlTests_" + Guid.NewGuid().ToString("N")).Name;

        /// <summary>
        /// Runs after every test; the form may already have been disposed by the test itself.
        /// </summary>
        public void Dispose()
        {
            form.Dispose();
            // Every file from Write lies in this folder, so removing it cleans up all of a test's
            // documents.
            Utils.RemoveFolder(dir);
        }

        // The host's part, as example/Program.cs does it: the viewer docked on a shown Form, handed the document.
        private EvveDexVWControl Host(string document)
        {
            // The viewer is added and the form shown before Open, so the document is opened on a
            // control that is already on screen.
            EvveDexVWControl viewer = new EvveDexVWControl { Dock = DockStyle.Fill };
            form.Controls.Add(viewer);
            form.Show();
            viewer.Open(document);
            return viewer;
        }

        /// <summary>
        /// Depth-first search in Controls order: each child is tested before its own children, and
        /// the first match wins; null when no control of type T exists below parent.
        /// </summary>
        private static T Find<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T found = c as T ?? Find<T>(c);
                if (found != null)
                    return found;
            }
            return null;
        }

        private string Write(string name, byte[] bytes)
        {
            // The folder is relative, so the file lands under the current directory, and an
            // existing file of that name is overwritten.
            string file = Path.Combine(dir, name);
            File.WriteAllBytes(file, bytes);
            return file;
        }

        // A 90x60 PNG of one colour.
        private static byte[] Png(Color color)
        {
            return TestFiles.Image(90, 60, color);
        }

        private static Bitmap Thumb(Thumbs thumbs, Content content)
        {
            // The new Bitmap gives the test an image of its own to read pixels from.
            return new Bitmap(thumbs.GetThumbBitmap(content.ImageIndex));
        }

        private static bool Near(Color a, Color b)
        {
            // Alpha is ignored and each channel may differ by up to 39; e.g. Gray (128,128,128)
            // matches (140,120,130), but Black does not match DimGray (105 per channel).
            return Math.Abs(a.R - b.R) < 40 && Math.Abs(a.G - b.G) < 40 && Math.Abs(a.B - b.B) < 40;
        }

        // Waits until every thumbnail is made and the first selected; their centres have the pages' colours (Empty: unchecked).
        private static void AssertThumbs(EvveDexVWControl viewer, params Color[] colours)
        {
            Thumbs thumbs = Find<Thumbs>(viewer);
            // An ImageIndex above 0 is taken as a made thumbnail; the wait also needs the count to
            // match exactly and some thumb to be selected.
            Assert.True(WinFormsHelper.PumpUntil(() => thumbs.Count == colours.Length && thumbs.GetAllContents().All(c => c.ImageIndex > 0) && thumbs.SelectedThumb != null));
            // Pairs thumbnails with colours in list order and samples pixel (50,70); the display
            // text is the failure message, naming the page that differs.
            Assert.All(thumbs.GetAllContents().Zip(colours, Tuple.Create), t => Assert.True(t.Item2.IsEmpty || Near(t.Item2, Thumb(thumbs, t.Item1).GetPixel(50, 70)), t.Item1.GetDisplayText()));
            Assert.Same(thumbs.GetThumb(0), thumbs.SelectedThumb);
        }

        [Fact]
        public void StartWithATiffShowsAThumbnailAPageTheFirstShownAndSelectingTheThirdShowsIt()
        {
            // Three 80x100 pages with levels 0, 128 and 255, which the next assertion expects as
            // Black, Gray and White.
            EvveDexVWControl viewer = Host(Write("doc.tiff", TestFiles.Tiff((80, 100, 0), (80, 100, 128), (80, 100, 255))));
            AssertThumbs(viewer, Color.Black, Color.Gray, Color.White);
            Thumbs thumbs = Find<Thumbs>(viewer);
            ImageControl image = Find<ImageControl>(viewer);
            // Only the first line of each display text is compared.
            Assert.Equal(new[] { "Page 1/3", "Page 2/3", "Page 3/3" }, thumbs.GetAllContents().Select(c => c.GetDisplayText().Split('\n')[0]));
            Assert.True(WinFormsHelper.PumpUntil(() => image.CurrentContent == thumbs.GetThumb(0)));

            thumbs.SelectThumb(2);
            Assert.True(WinFormsHelper.PumpUntil(() => image.CurrentContent == thumbs.GetThumb(2)));
            // PageNo counts from 1: the thumb at index 2 shows page 3.
            Assert.Equal(3, image.CurrentContent.PageNo);
            form.Dispose();
            // Closing the window must leave LEADUtils.Codecs null.
            Assert.Null(LEADUtils.Codecs);
        }

        [Fact]
        public void StartWithAPngAZipOfTwoImagesOfTheSameNameAndAPdfShowsTheirPagesThumbnails()
        {
            AssertThumbs(Host(Write("one.png", Png(Color.Red))), Color.Red);
            form.Dispose();
            // A new Form of default size for each document, so each viewer starts with no earlier
            // thumbnails.
            form = new Form();
            // Both entries are named p.png in different folders; both must show, in archive order,
            // blue then red.
            AssertThumbs(Host(Write("two.zip", TestFiles.Zip(("a/p.png", Png(Color.Blue)), ("b/p.png", Png(Color.Red))))), Color.Blue, Color.Red);
            form.Dispose();
            form = new Form();
            AssertThumbs(Host(Write("doc.pdf", TestFiles.Pdf(true, false))), Color.Black, Color.White);
        }

        [Fact]
        public void ListCommandsAndTheMousePositionReachTheHostAndFirstPagesAreMarkedOnScreen()
        {
            // The list names files relative to its own folder; this TIFF gives two pages, so the
            // list yields three thumbnails.
            Write("two.tif", TestFiles.Tiff((80, 100, 200), (80, 100, 200)));
            Write("one.png", Png(Color.Blue));
            EvveDexVWControl viewer = new EvveDexVWControl { Dock = DockStyle.Fill };
            List<string> commands = new List<string>(), status = new List<string>();
            viewer.OnCommand += commands.Add;
            viewer.OnStatus += status.Add;
            form.Controls.Add(viewer);
            form.Show();
            // Lines starting with "-" or "/" are not pages but reach the host through OnCommand;
            // the TIFF pages' colours are left unchecked.
            viewer.Open(Write("list.evvedex", Encoding.ASCII.GetBytes("two.tif\r\none.png\r\n-print\r\n/x\r\n")));
            AssertThumbs(viewer, Color.Empty, Color.Empty, Color.Blue);
            Assert.True(WinFormsHelper.PumpUntil(() => commands.Count == 2));
            Assert.Equal(new[] { "-print", "/x" }, commands);
            ImageViewer page = Find<ImageViewer>(viewer);
            Assert.True(WinFormsHelper.PumpUntil(() => page.IsImageAvailable));
            // OnMouseMove is protected, so it is called by reflection; the status then reports X
            // and Y as "10x20".
            typeof(Control).GetMethod("OnMouseMove", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(page, new object[] { new MouseEventArgs(MouseButtons.None, 0, 10, 20, 0) });
            Assert.Equal("10x20", status.Last());

            // What the screen shows: the DimGray triangle in the upper left corner of pages 1/2 and 1/1 only.
            Thumbs thumbs = Find<Thumbs>(viewer);
            // Refresh and DoEvents let the paint reach the screen; CopyFromScreen reads real
            // screen pixels, so the window must be visible and uncovered.
            thumbs.Refresh();
            Application.DoEvents();
            Rectangle list = thumbs.RectangleToScreen(thumbs.ClientRectangle);
            Bitmap screen = new Bitmap(list.Width, list.Height);
            using (Graphics g = Graphics.FromImage(screen))
                g.CopyFromScreen(list.Location, Point.Empty, list.Size);
            // Pixel (3,3) of each item: TIFF page 1 is marked, page 2 is not, and the PNG, page 1
            // of 1, is marked.
            Assert.Equal(new[] { true, false, true }, Enumerable.Range(0, 3).Select(i => thumbs.GetItemRect(i))
                .Select(r => screen.GetPixel(r.X + 3, r.Y + 3).ToArgb() == Color.DimGray.ToArgb()));
        }

        [Fact]
        public void ThumbnailsAreMadeInTheBackgroundAMissingFileGetsItsPlaceholderAndAnImageCanBeReplaced()
        {
            string png = Write("a.png", Png(Color.Blue));
            // missing.png is never written, so the second thumbnail must be the placeholder.
            EvveDexVWControl viewer = Host(Write("list.evvedex", Encoding.ASCII.GetBytes("a.png\r\nmissing.png\r\n")));
            Thumbs thumbs = Find<Thumbs>(viewer);
            List<Content> reported = new List<Content>();
            int uiThread = Thread.CurrentThread.ManagedThreadId;
            // Only calls on the UI thread are recorded, so the equality below shows each thumbnail
            // was reported there once, in list order.
            thumbs.OnThumbProgress += (c, current, total) => { if (Thread.CurrentThread.ManagedThreadId == uiThread) reported.Add(c); };
            AssertThumbs(viewer, Color.Blue, Color.Empty);
            Assert.Equal(thumbs.GetAllContents(), reported);

            // "File not found" is written in red in the upper left corner.
            Bitmap missing = Thumb(thumbs, thumbs.GetThumb(1));
            // Scans the top-left 40x36 pixels (x = i % 40, y = i / 40) for one strongly red pixel.
            Assert.Contains(Enumerable.Range(0, 40 * 36).Select(i => missing.GetPixel(i % 40, i / 40)), p => p.R > 180 && p.G < 100 && p.B < 100);

            File.WriteAllBytes(png, Png(Color.Lime));
            thumbs.ReplaceThumbImage(thumbs.GetThumb(0));
            // No pumping before this check: the replaced thumbnail must already be there when
            // ReplaceThumbImage returns.
            Assert.True(Near(Color.Lime, Thumb(thumbs, thumbs.GetThumb(0)).GetPixel(50, 70)));
        }

        [Fact]
        public void ClosingTheWindowWhileThePagesLoadEndsAtOnceAndTheLoadingStopsQuietly()
        {
            string text = "";
            for (int i = 0; i < 40; i++)
                text += Path.GetFileName(Write(i + ".png", TestFiles.Image(800, 600, Color.Red))) + "\r\n";
            Thumbs thumbs = Find<Thumbs>(Host(Write("list.evvedex", Encoding.ASCII.GetBytes(text))));
            // At least one thumbnail must exist, so loading is under way when the form is closed.
            Assert.True(WinFormsHelper.PumpUntil(() => thumbs.Count > 0));
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            form.Dispose();
            Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
            // a thumbnail made after the close must not fail on its thread (which would end the process)
            Thread.Sleep(1500);
        }

        [Fact]
        public void SelectionTracksEveryPickedThumbAndTheLastOneAddedIsTheSelectedThumb()
        {
            Thumbs thumbs = new Thumbs { Dock = DockStyle.Fill };
            // The small window cannot show all twelve thumbs, which the scroll check later relies
            // on.
            form.ClientSize = new Size(150, 200);
            form.Controls.Add(thumbs);
            form.Show();
            List<Content> selected = new List<Content>();
            thumbs.OnThumbSelect += c => selected.Add(c);
            // No such files are written; only selection is tested here.
            Content[] pages = Enumerable.Range(0, 12).Select(i => new Content("p" + i + ".png", null)).ToArray();
            foreach (Content c in pages)
                thumbs.AddThumb(c);
            Assert.True(WinFormsHelper.PumpUntil(() => pages.All(c => c.ImageIndex > 0)));
            thumbs.SelectedIndices.Clear();
            // Drops the selection and the events raised while the thumbs were added.
            selected.Clear();

            Assert.Same(pages[1], thumbs.SelectThumb(1));
            thumbs.Items[4].Selected = true;
            thumbs.Items[0].Selected = true;
            Assert.Same(pages[0], thumbs.SelectedThumb);
            Assert.Equal(0, thumbs.SelectedThumbIdx);
            Assert.Equal(new[] { pages[0], pages[1], pages[4] }, thumbs.GetSelectedContents());
            thumbs.Items[0].Selected = false;
            Assert.Same(pages[4], thumbs.SelectedThumb);
            // Deselecting page 0 raises page 4 again, since it becomes the selected thumb;
            // GetSelectedContents above is in index order instead.
            Assert.Equal(new[] { pages[1], pages[4], pages[0], pages[4] }, selected);

            // Selecting one drops the multi-selection; the selected one can be scrolled back into view.
            thumbs.SelectThumb(11);
            Assert.Equal(new[] { pages[11] }, thumbs.GetSelectedContents());
            Assert.Same(pages[11], selected.Last());
            thumbs.EnsureVisible(0);
            Application.DoEvents();
            // Scrolling to the top must push item 11 out of view, so the next step really scrolls
            // it back.
            Assert.False(thumbs.ClientRectangle.IntersectsWith(thumbs.GetItemRect(11)));
            thumbs.ScrollSelectedIntoView();
            Application.DoEvents();
            Assert.True(thumbs.ClientRectangle.IntersectsWith(thumbs.GetItemRect(11)));

            int raised = selected.Count;
            thumbs.SelectedIndices.Clear();
            Assert.Null(thumbs.SelectedThumb);
            Assert.Equal(-1, thumbs.SelectedThumbIdx);
            // Clearing the selection raises no OnThumbSelect.
            Assert.Equal(raised, selected.Count);
            Assert.Null(thumbs.SelectThumb(12));
            // Indexes outside 0..11 select nothing and return null.
            Assert.Null(thumbs.SelectThumb(-1));
        }

        [Fact]
        public void SaveSettingsDialogShowsObtaVansTextsAndReturnsTheChoices()
        {
            EvveDexVWControl viewer = new EvveDexVWControl();
            form.Controls.Add(viewer);
            // A key with no text comes back unchanged.
            Assert.Equal("noSuchKey", viewer.GetLanguageValue("noSuchKey"));
            Assert.Equal("Send as E-Mail", new SaveSettingsDialog(viewer, SaveSettingsDialogOptions.Email).Text);
            foreach (DialogResult result in new[] { DialogResult.OK, DialogResult.Cancel })
                using (SaveSettingsDialog dialog = new SaveSettingsDialog(viewer, SaveSettingsDialogOptions.Save))
                {
                    Assert.Equal("Save As", dialog.Text);
                    // Only top-level controls and their direct children are collected, one level
                    // deep.
                    Control[] all = dialog.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>())).ToArray();
                    // Ordinal order puts capitals first, so "as CAB" sorts after "Selected pages".
                    Assert.Equal(new[] { "All pages", "Cancel", "Default", "OK", "Page Range", "Save As", "Selected pages", "as CAB", "as ZIP-archive" },
                        all.Select(c => c.Text).OrderBy(t => t, StringComparer.Ordinal));
                    // Every enum value must round-trip through the property.
                    foreach (ContentRangeType range in Enum.GetValues(typeof(ContentRangeType)))
                    {
                        dialog.ContentRange = range;
                        Assert.Equal(range, dialog.ContentRange);
                    }
                    foreach (ContentSaveAsType saveAs in Enum.GetValues(typeof(ContentSaveAsType)))
                    {
                        dialog.ContentSaveAs = saveAs;
                        Assert.Equal(saveAs, dialog.ContentSaveAs);
                    }
                    Button button = all.OfType<Button>().First(b => b.DialogResult == result);
                    // The button is clicked as soon as the dialog shows, so ShowDialog returns
                    // that button's DialogResult.
                    dialog.Shown += (s, e) => button.PerformClick();
                    Assert.Equal(result, dialog.ShowDialog(form));
                }
        }
    }
}
