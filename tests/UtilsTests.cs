/*
 * Tests check the Utils helpers: the temp folder layout and file names, the next free file name,
 * clearing and removing folders, mapping content types to extensions, highlighting a word in a
 * RichTextBox without moving the caret, and ShellExecute's report on a null command.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace FenroMex.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void TempFoldersAndFilesLieInTheEvveDexRMSFolder()
        {
            string temp = Utils.GetTempPath();
            Assert.Equal(Path.Combine(Path.GetTempPath(), "EvveDexRMS"), temp);
            Assert.True(Directory.Exists(temp));

            // Each call makes a new folder, different from the last, that exists under the temp
            // folder.
            string export1 = Utils.GetTempPathExport(), export2 = Utils.GetTempPathExport();
            Assert.NotEqual(export1, export2);
            Assert.True(Directory.Exists(export1) && Directory.Exists(export2));
            Assert.StartsWith(temp, export1);

            // The extension is lower-cased, and a null one gives a file with no extension.
            string pdf = Utils.GetTempFile(".PDF");
            Assert.StartsWith(Path.Combine(temp, "VW"), pdf);
            Assert.EndsWith(".pdf", pdf);
            Assert.Equal("", Path.GetExtension(Utils.GetTempFile(null)));
            Utils.RemoveFolder(export1);
            Utils.RemoveFolder(export2);
        }

        [Fact]
        public void NextFileNameCountsUpAndFoldersAreClearedAndRemoved()
        {
            string dir = Utils.GetTempPathExport();
            string a = Path.Combine(dir, "a.txt");
            // A name that is free comes back unchanged.
            Assert.Equal(a, Utils.GetNextFileName(a));
            File.WriteAllText(a, "x");
            // The counter moves past names already taken, (1) then (2), and a name with no
            // extension gets the suffix at its end.
            string a1 = Utils.GetNextFileName(a);
            Assert.Equal(Path.Combine(dir, "a(1).txt"), a1);
            File.WriteAllText(a1, "x");
            Assert.Equal(Path.Combine(dir, "a(2).txt"), Utils.GetNextFileName(a));
            string b = Path.Combine(dir, "b");
            File.WriteAllText(b, "x");
            Assert.Equal(Path.Combine(dir, "b(1)"), Utils.GetNextFileName(b));

            Directory.CreateDirectory(Path.Combine(dir, "sub", "deeper"));
            File.WriteAllText(Path.Combine(dir, "sub", "deeper", "b.txt"), "x");
            // Files and nested folders go, but the folder itself stays.
            Utils.ClearFolder(dir);
            Assert.True(Directory.Exists(dir));
            Assert.Empty(Directory.GetFileSystemEntries(dir));
            // RemoveFolder deletes the folder even while it still holds a file.
            File.WriteAllText(a, "x");
            Utils.RemoveFolder(dir);
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void ContentTypesMapToExtensions()
        {
            Assert.Equal(".tif", Utils.ContentTypeToExt("image/tiff"));
            Assert.Equal(".txt", Utils.ContentTypeToExt("text/plain"));
            // Matching ignores case; an unknown type gives null, while an empty one gives an empty
            // string.
            Assert.Equal(".pdf", Utils.ContentTypeToExt("APPLICATION/PDF"));
            Assert.Null(Utils.ContentTypeToExt("application/x-unknown-kind"));
            Assert.Equal("", Utils.ContentTypeToExt(""));
        }

        [Fact]
        public void HighlightTextPutsTheCaretBack()
        {
            // Mono's RichTextBox gives a back colour to the whole text whatever is selected, so
            // only the caret and the text can be checked here, and that an empty word ends.
            using (Form form = new Form())
            using (RichTextBox rtb = new RichTextBox())
            {
                form.Controls.Add(rtb);
                form.Show();
                rtb.Text = "aaa Abc xABCx";
                // The caret sits at 2 with nothing selected, so the checks below show highlighting
                // restored it.
                rtb.Select(2, 0);
                Utils.HighlightText(rtb, "abc");
                Utils.HighlightText(rtb, "");
                Assert.Equal(2, rtb.SelectionStart);
                Assert.Equal(0, rtb.SelectionLength);
                Assert.Equal("aaa Abc xABCx", rtb.Text);
            }
        }

        [Fact]
        public void ShellExecuteReportsANullCommandAndHandsDocumentsOn()
        {
            bool noApp;
            // A null command sets noApp to true.
            Utils.ShellExecute(null, out noApp);
            Assert.True(noApp);

            string doc = Utils.GetTempFile(".txt");
            File.WriteAllText(doc, "x");
            // noApp is not checked here; the test only shows that opening a document returns
            // without throwing.
            Utils.ShellExecute(doc, out noApp);
        }
    }
}
