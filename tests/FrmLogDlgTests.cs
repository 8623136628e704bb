/*
 * Tests the log dialog the way a host uses it. Each test writes log text to its own temp file,
 * points LogFileName at it and calls RefreshLog, then checks the HTML that the private
 * ReadFmtLogData builds, reached by reflection. The tests cover date headings, severity colours,
 * escaping, search highlighting, reading a file still open for writing, hiding on close, and
 * resize layout.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using calvotec;
using Xunit;

namespace calvotec.Tests
{
    public class FrmLogDlgTests : IDisposable
    {
        /// <summary>
        /// The untimed "continued detail" line is expected to take the previous entry's time and
        /// error colour. The two dates give two headings, and "&lt;tag&gt;" checks escaping.
        /// </summary>
        private const string Log =
            "2026-12-01 10:00:00 I [app] Started <tag> here\n" +
            "2026-12-01 10:00:05 E [app] Disk failed\n" +
            "   continued detail\n" +
            "2026-12-02 08:15:00 W [app] Low memory\n" +
            "2026-12-02 08:16:00 I [app] Plain line\n";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty temp file, and
        /// Dispose removes it.
        /// </summary>
        private readonly string path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(this.path);
        }

        // Joins the dialog as a host does. Mono's WebBrowser drops DocumentText, so the page is
        // read from the dialog's own builder.
        private FrmLogDlg Open(string log)
        {
            // The file must be written before RefreshLog, because RefreshLog reads it.
            File.WriteAllText(this.path, log);
            FrmLogDlg dialog = new FrmLogDlg();
            dialog.LogFileName = this.path;
            dialog.RefreshLog();
            return dialog;
        }

        private static string Page(FrmLogDlg dialog)
        {
            // The method is looked up by name, so renaming it makes build null and Invoke throws.
            MethodInfo build = typeof(FrmLogDlg).GetMethod("ReadFmtLogData", BindingFlags.Instance | BindingFlags.NonPublic);
            return (string) build.Invoke(dialog, null);
        }

        [Fact]
        public void ShowsEntriesUnderDateHeadingsWithSeverityColours()
        {
            string page = Page(this.Open(Log));

            // Only a change of date starts a new heading, so two dates give exactly two H3 tags.
            Assert.Equal(2, Regex.Matches(page, "<H3>").Count);
            Assert.Contains("</CODE><H3>2026-12-01</H3><CODE>10:00:00 Started &lt;tag&gt; here<BR>\n", page);
            Assert.Contains("10:00:05 <FONT COLOR=\"#F62817\">Disk failed</FONT><BR>\n" +
                "10:00:05 <FONT COLOR=\"#F62817\">   continued detail</FONT><BR>\n", page);
            Assert.Contains("</CODE><H3>2026-12-02</H3><CODE>08:15:00 <FONT COLOR=\"#FBB117\">Low memory</FONT><BR>\n" +
                "08:16:00 Plain line<BR>\n", page);
            Assert.DoesNotContain("<tag>", page);

            // Letters such as ó and ú are log text, not markup.
            Assert.Contains("09:00:00 <FONT COLOR=\"#F62817\">Conexión perdida, menú</FONT><BR>\n", Page(this.Open("2026-12-03 09:00:00 E [app] Conexión perdida, menú\n")));
        }

        [Fact]
        public void HighlightsTypedSearchTermOnlyWhereItOccurs()
        {
            FrmLogDlg dialog = this.Open(Log);
            const string Highlight = "<B><FONT COLOR=\"#348017\">";

            // The surrounding spaces are trimmed, so " Disk " highlights "Disk", and only in its
            // one entry.
            dialog.Controls["TxtSearchExpr"].Text = " Disk ";
            string page = Page(dialog);
            Assert.Contains(Highlight + "Disk</FONT></B> failed", page);
            Assert.Single(Regex.Matches(page, Regex.Escape(Highlight)));

            // The term is matched in its escaped form, so the highlight wraps "&lt;tag&gt;".
            dialog.Controls["TxtSearchExpr"].Text = "<tag>";
            Assert.Contains(Highlight + "&lt;tag&gt;</FONT></B> here", Page(dialog));

            // A term of only whitespace highlights nothing.
            dialog.Controls["TxtSearchExpr"].Text = "   ";
            Assert.DoesNotContain(Highlight, Page(dialog));
        }

        [Fact]
        public void RefreshReadsFileStillOpenForWriting()
        {
            FrmLogDlg dialog = this.Open(string.Empty);
            // The writer keeps the file open with FileShare.Read, so Refresh passes only if the
            // dialog's read allows an open writer.
            using (StreamWriter writer = new StreamWriter(new FileStream(this.path, FileMode.Append, FileAccess.Write, FileShare.Read)))
            {
                writer.Write("2026-12-03 09:00:00 E [app] Written while open\n");
                writer.Flush();

                ((Button) dialog.Controls["BtnRefresh"]).PerformClick();
                Assert.Contains("Written while open", Page(dialog));
            }
        }

        [Fact]
        public void CloseHidesForTheNextShow()
        {
            FrmLogDlg dialog = this.Open(Log);
            dialog.Show();
            ((Button) dialog.Controls["BtnClose"]).PerformClick();
            Assert.False(dialog.Visible);
            Assert.False(dialog.IsDisposed);

            dialog.Show();
            Assert.True(dialog.Visible);
            // This sends WM_SYSCOMMAND with SC_CLOSE, like the title-bar close button, and the
            // dialog must hide rather than dispose.
            object[] args = { Message.Create(dialog.Handle, 0x112, new IntPtr(0xf060), IntPtr.Zero) };
            typeof(FrmLogDlg).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dialog, args);
            Assert.False(dialog.Visible);
            Assert.False(dialog.IsDisposed);

            dialog.Show();
            Assert.True(dialog.Visible);
            dialog.Dispose();
        }

        [Fact]
        public void ResizeLaysOutBrowserAndBottomRow()
        {
            FrmLogDlg dialog = this.Open(Log);
            Control browser = dialog.Controls["LogBrowser"];
            Control close = dialog.Controls["BtnClose"];
            Control refresh = dialog.Controls["BtnRefresh"];

            // The first size comes from the resources and agrees with the resize layout.
            Assert.Equal(new Size(600, 400), dialog.Size);
            // The browser keeps left 8 and top 78, with width equal to form width minus 24 and
            // height equal to form height minus 156: 600x400 gives 576x244, and 800x500 gives
            // 776x344.
            Assert.Equal(new Rectangle(8, 78, 576, 244), browser.Bounds);

            dialog.Size = new Size(800, 500);
            Assert.Equal(new Rectangle(8, 78, 776, 344), browser.Bounds);
            // The close button's right edge sits 18 inside the form width, and refresh sits 6 to
            // its left. Both tops are at form height minus 70, and the label's top is at form
            // height minus 66.
            Assert.Equal(800 - 18, close.Right);
            Assert.Equal(close.Left - 6, refresh.Right);
            Assert.Equal(500 - 70, close.Top);
            Assert.Equal(close.Top, refresh.Top);
            Assert.Equal(500 - 66, dialog.Controls["LblSearchExpr"].Top);
            dialog.Dispose();
        }
    }
}
