/*
 * Shows a text log file as a coloured HTML page inside a WebBrowser, with an optional search term
 * highlighted. RefreshLog is the entry point: it calls ReadFmtLogData, which reads the file named
 * by LogFileName and builds the page. Assigning that page to the browser later raises
 * DocumentCompleted, which scrolls to the end. The refresh button, the context menu item and Enter
 * in the search box all call RefreshLog. The search box keeps m_SSearchExpr current as the user
 * types, but a new term only shows after the next refresh. Closing with the button or the title
 * bar hides the form rather than disposing it, so it keeps its file name and search term when
 * shown again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;


namespace calvotec
{
    public partial class FrmLogDlg : Form
    {
        /// <summary>
        /// Path opened by ReadFmtLogData on each refresh; it is set only through LogFileName.
        /// </summary>
        private string m_SLogFileName;
        /// <summary>
        /// Search term already in placeholder form (see TxtSearch_Changed); when it is empty, no
        /// highlight is applied.
        /// </summary>
        private string m_SSearchExpr;
        private System.Windows.Forms.ToolStripMenuItem MnuItmCopy;
        private System.Windows.Forms.ToolStripMenuItem MnuItmSelectAll;
        private System.Windows.Forms.ToolStripMenuItem MnuItmPrint;
        private System.Windows.Forms.ToolStripMenuItem MnuItmRefresh;
        private System.Windows.Forms.ToolStripSeparator MnuSep01;
        private System.Windows.Forms.ContextMenuStrip CtxMnuLogBrowser;
        private System.Windows.Forms.Label LblLogMain;
        private System.Windows.Forms.Label LblLogSecondary;
        private System.Windows.Forms.Button BtnClose;
        private System.Windows.Forms.Button BtnRefresh;
        private System.Windows.Forms.Label LblSearchExpr;
        private System.Windows.Forms.TextBox TxtSearchExpr;
        private System.Windows.Forms.WebBrowser LogBrowser;
        private System.Windows.Forms.ToolTip ttLogDlg;
        private IContainer components;

        public FrmLogDlg()
        {
            m_SLogFileName = string.Empty;
            m_SSearchExpr = string.Empty;
            // The flag stays false if InitializeComponent throws, so the finally block disposes
            // the partly built form before the exception leaves the constructor.
            bool flag = false;
            try
            {
                this.InitializeComponent();
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    base.Dispose(true);
                }
            }
        }

        private void DisposeComponents()
        {
            // The container is null if InitializeComponent failed before creating it.
            IContainer container = this.components;
            if (container != null)
            {
                container.Dispose();
            }
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.UnmanagedCode)]
        protected override void WndProc(ref Message m)
        {
            // This is the Win32 WM_SYSCOMMAND message with wParam SC_CLOSE, sent by the title bar
            // close box and Alt+F4. Hiding and returning without calling the base handler keeps
            // the window from closing and disposing. Every other message goes to the base class
            // unchanged.
            if (m.Msg == 0x112)
            {
                IntPtr wParam = m.WParam;
                if (wParam.ToInt64() == 0xf060L)
                {
                    this.Hide();
                    return;
                }
            }
            base.WndProc(ref m);
        }

        private void OnFormLoad(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Lays out the controls by hand from the form's outer size. For example, with an 800×600
        /// form the browser sits at (8,78) with size 776×444. The buttons and search box sit on y =
        /// 530, and the label above them on y = 534.
        /// </summary>
        private void OnFormResize(object sender, EventArgs e)
        {
            Point point = new Point(12, 9);
            this.LblLogMain.Location = point;
            Point point2 = new Point(13, 0x27);
            this.LblLogSecondary.Location = point2;
            this.LblLogSecondary.Width = this.Width - 0x18;
            Point point3 = new Point(8, 0x4e);
            this.LogBrowser.Location = point3;
            Size size = new Size(this.Width - 0x18, this.Height - 0x9c);
            this.LogBrowser.Size = size;
            Point point4 = new Point(13, this.Height - 0x42);
            this.LblSearchExpr.Location = point4;
            Point location = this.LblSearchExpr.Location;
            Point point5 = new Point((location.X + this.LblSearchExpr.Width) + 6, this.Height - 70);
            this.TxtSearchExpr.Location = point5;
            // Right-aligns Close so its right edge is 18 pixels inside the form width, whatever
            // width the button has.
            int num = -18 - this.BtnClose.Width;
            Point point6 = new Point(this.Width + num, this.Height - 70);
            this.BtnClose.Location = point6;
            Point point7 = this.BtnClose.Location;
            // Refresh is placed 6 pixels to the left of Close, so Close must be placed first.
            int num2 = -6 - this.BtnRefresh.Width;
            Point point8 = new Point(point7.X + num2, this.Height - 70);
            this.BtnRefresh.Location = point8;
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            // Hide keeps the instance and its state for reuse, as the WndProc close handling does.
            this.Hide();
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            this.RefreshLog();
        }

        private void MnuItmRefresh_Click(object sender, EventArgs e)
        {
            this.RefreshLog();
        }

        private void MnuItmCopy_Click(object sender, EventArgs e)
        {
            // Copy and SelectAll go through the loaded HTML document, because the browser's own
            // context menu and shortcuts are turned off in InitializeComponent.
            this.LogBrowser.Document.ExecCommand("Copy", false, null);
        }

        private void MnuItmSelectAll_Click(object sender, EventArgs e)
        {
            this.LogBrowser.Document.ExecCommand("SelectAll", false, null);
        }

        private void MnuItmPrint_Click(object sender, EventArgs e)
        {
            this.LogBrowser.ShowPrintDialog();
        }

        private void LogBrowser_DocumentComplete(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Scrolls the loaded page to its end, so the newest entries are in view.
            HtmlDocument document = this.LogBrowser.Document;
            document.Window.ScrollTo(0, document.Body.ScrollRectangle.Height);
        }

        private void TxtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                // m_SSearchExpr is trimmed, so an empty or spaces-only box makes Enter do nothing.
                if (this.m_SSearchExpr.Length > 0)
                {
                    this.RefreshLog();
                }
            }
        }

        private void TxtSearch_Changed(object sender, EventArgs e)
        {
            // The stored term is trimmed, so pressing Enter with only spaces entered does not
            // refresh. `<` and `>` become the same placeholders that ReadFmtLogData writes for them.
            this.m_SSearchExpr = this.TxtSearchExpr.Text.Trim().Replace("<", "\ue0f3").Replace(">", "\ue0f4");
        }

        /// <summary>
        /// Builds the HTML page from the log. Log text is never turned into markup directly: `&lt;`
        /// and `&gt;` from the file, heading marks, colour spans and line breaks are first written
        /// as placeholders `lessThan` to `warningEnd`. Only after the search highlight is applied
        /// are the placeholders expanded into tags. The highlight therefore works on log text, not
        /// on tag text.
        /// </summary>
        private string ReadFmtLogData()
        {
            LogSeverity lineSeverity = default(LogSeverity);
            string line;
            StringBuilder builder = new StringBuilder();
            string time = null;
            StreamReader reader = null;
            string date = string.Empty;
            FileStream stream = null;
            char lessThan = '\ue0f3';
            char greaterThan = '\ue0f4';
            char headingStart = '\ue0f5';
            char headingEnd = '\ue0f6';
            char lineBreak = '\ue0f7';
            char errorStart = '\ue0f8';
            char errorEnd = '\ue0f9';
            char warningStart = '\ue0fa';
            char warningEnd = '\ue0fb';
            // FileShare.ReadWrite lets the file be opened even while another writer still has it
            // open for writing.
            stream = new FileStream(this.m_SLogFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            reader = new StreamReader(stream);
            try
            {
                while (reader.Peek() >= 0)
                {
                    // Raw `<` and `>` become placeholders at once, so log text can never inject
                    // tags, and a search for those characters matches them.
                    line = reader.ReadLine().Replace("<", Convert.ToString(lessThan)).Replace(">", Convert.ToString(greaterThan));
                    // A line of 29 or more characters is treated as a full entry: the date is in
                    // columns 0 to 9, `time` in columns 11 to 19, the severity character at column
                    // 20, and the message from column 28 on. Shorter lines keep the previous
                    // line's `time` and `lineSeverity`, so they are styled like the entry before
                    // them.
                    if (line.Length >= 29)
                    {
                        // A heading is added only when the date changes. Ten consecutive entries
                        // with the same date therefore produce a single heading.
                        if (date.CompareTo(line.Substring(0, 10)) != 0)
                        {
                            date = line.Substring(0, 10);
                            builder.Append(headingStart + date + headingEnd);
                        }
                        time = line.Substring(11, 9);
                        // The severity character's code is converted to a byte; a character above
                        // 255 makes Convert.ToByte throw an OverflowException.
                        lineSeverity = Module1.ParseSeverity((sbyte) Convert.ToByte(line[20]));
                        line = line.Substring(28);
                    }
                    // Before the first full entry, lineSeverity is the default value and time is
                    // null. Null concatenates as an empty string, so such lines get no time
                    // prefix.
                    LogSeverity severity = lineSeverity;
                    if (severity == LogSeverity.Error)
                    {
                        builder.Append(time + errorStart + line + errorEnd + lineBreak);
                    }
                    else
                    {
                        if (severity != LogSeverity.Warning)
                        {
                            builder.Append(time + line + lineBreak);
                            // Plain lines skip the warning append. Error lines reach the loop end
                            // by way of the else branch.
                            continue;
                        }
                        builder.Append(time + warningStart + line + warningEnd + lineBreak);
                    }
                }
            }
            finally
            {
                reader.Close();
                stream.Close();
            }
            if (!string.IsNullOrEmpty(this.m_SSearchExpr))
            {
                // StringBuilder.Replace is ordinal and case-sensitive. The term can also match
                // inside the time text or a heading date, because these are in the builder too.
                // The literal tags added here contain no placeholders, so the expansions below
                // leave them unchanged.
                builder.Replace(this.m_SSearchExpr, "<B><FONT COLOR=\"#348017\">" + this.m_SSearchExpr + "</FONT></B>");
            }
            // Placeholders are expanded only after the highlight, so the search cannot match or
            // split tag text.
            builder.Replace(Convert.ToString(lessThan), "&lt;");
            builder.Replace(Convert.ToString(greaterThan), "&gt;");
            // The heading closes the open CODE block and reopens it afterwards, matching the CODE
            // opened by the prefix that builder.Insert adds below.
            builder.Replace(Convert.ToString(headingStart), "</CODE><H3>");
            builder.Replace(Convert.ToString(headingEnd), "</H3><CODE>");
            builder.Replace(Convert.ToString(lineBreak), "<BR>\n");
            builder.Replace(Convert.ToString(errorStart), "<FONT COLOR=\"#F62817\">");
            builder.Replace(Convert.ToString(errorEnd), "</FONT>");
            builder.Replace(Convert.ToString(warningStart), "<FONT COLOR=\"#FBB117\">");
            builder.Replace(Convert.ToString(warningEnd), "</FONT>");
            // The prefix is inserted last so that the highlight and the placeholder replacements
            // never see it.
            builder.Insert(0, "<HTML><BODY><CODE><FONT STYLE=\"font-size: 9pt\">\n");
            builder.Append("\n</FONT></CODE></BODY></HTML>");
            return builder.ToString();
        }

        /// <summary>
        /// Reads the log file again and shows it as a page.
        /// </summary>
        public void RefreshLog()
        {
            // DocumentText loads asynchronously; the scroll to the end happens later in
            // LogBrowser_DocumentComplete. An error opening the file propagates to the caller, and
            // the page is then left as it was.
            this.LogBrowser.DocumentText = this.ReadFmtLogData();
        }

        /// <summary>
        /// Must be set before the first RefreshLog, since ReadFmtLogData opens this path with
        /// FileMode.Open.
        /// </summary>
        public string LogFileName
        {
            get
            {
                return this.m_SLogFileName;
            }
            set
            {
                this.m_SLogFileName = value;
            }
        }

        /// <summary>
        /// Builds the controls, applies their localized resources and wires every event handler
        /// above. The browser's built-in context menu is replaced by CtxMnuLogBrowser. Refresh is
        /// the accept button and Close the cancel button. Layout suspension is lifted at the end,
        /// after all properties are set.
        /// </summary>
        public void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager manager = new ComponentResourceManager(typeof(FrmLogDlg));
            this.CtxMnuLogBrowser = new ContextMenuStrip(this.components);
            this.MnuItmCopy = new ToolStripMenuItem();
            this.MnuItmSelectAll = new ToolStripMenuItem();
            this.MnuSep01 = new ToolStripSeparator();
            this.MnuItmPrint = new ToolStripMenuItem();
            this.MnuItmRefresh = new ToolStripMenuItem();
            this.BtnClose = new Button();
            this.BtnRefresh = new Button();
            this.TxtSearchExpr = new TextBox();
            this.LblSearchExpr = new Label();
            this.LblLogMain = new Label();
            this.LblLogSecondary = new Label();
            this.LogBrowser = new WebBrowser();
            this.ttLogDlg = new ToolTip(this.components);
            this.CtxMnuLogBrowser.SuspendLayout();
            base.SuspendLayout();
            this.CtxMnuLogBrowser.AccessibleDescription = null;
            this.CtxMnuLogBrowser.AccessibleName = null;
            manager.ApplyResources(this.CtxMnuLogBrowser, "CtxMnuLogBrowser");
            this.CtxMnuLogBrowser.BackgroundImage = null;
            ((ToolStripDropDown) this.CtxMnuLogBrowser).Font = null;
            this.CtxMnuLogBrowser.Items.AddRange(new ToolStripItem[] { this.MnuItmCopy, this.MnuItmSelectAll, this.MnuSep01, this.MnuItmPrint, this.MnuItmRefresh });
            this.CtxMnuLogBrowser.Name = "CtxMnuLogBrowser";
            this.CtxMnuLogBrowser.ShowImageMargin = false;
            this.ttLogDlg.SetToolTip(this.CtxMnuLogBrowser, manager.GetString("CtxMnuLogBrowser.ToolTip"));
            this.MnuItmCopy.AccessibleDescription = null;
            this.MnuItmCopy.AccessibleName = null;
            manager.ApplyResources(this.MnuItmCopy, "MnuItmCopy");
            this.MnuItmCopy.BackgroundImage = null;
            this.MnuItmCopy.Name = "MnuItmCopy";
            this.MnuItmCopy.ShortcutKeyDisplayString = null;
            this.MnuItmCopy.Click += new EventHandler(this.MnuItmCopy_Click);
            this.MnuItmSelectAll.AccessibleDescription = null;
            this.MnuItmSelectAll.AccessibleName = null;
            manager.ApplyResources(this.MnuItmSelectAll, "MnuItmSelectAll");
            this.MnuItmSelectAll.BackgroundImage = null;
            this.MnuItmSelectAll.Name = "MnuItmSelectAll";
            this.MnuItmSelectAll.ShortcutKeyDisplayString = null;
            this.MnuItmSelectAll.Click += new EventHandler(this.MnuItmSelectAll_Click);
            this.MnuSep01.AccessibleDescription = null;
            this.MnuSep01.AccessibleName = null;
            manager.ApplyResources(this.MnuSep01, "MnuSep01");
            this.MnuSep01.Name = "MnuSep01";
            this.MnuItmPrint.AccessibleDescription = null;
            this.MnuItmPrint.AccessibleName = null;
            manager.ApplyResources(this.MnuItmPrint, "MnuItmPrint");
            this.MnuItmPrint.BackgroundImage = null;
            this.MnuItmPrint.Name = "MnuItmPrint";
            this.MnuItmPrint.ShortcutKeyDisplayString = null;
            this.MnuItmPrint.Click += new EventHandler(this.MnuItmPrint_Click);
            this.MnuItmRefresh.AccessibleDescription = null;
            this.MnuItmRefresh.AccessibleName = null;
            manager.ApplyResources(this.MnuItmRefresh, "MnuItmRefresh");
            this.MnuItmRefresh.BackgroundImage = null;
            this.MnuItmRefresh.Name = "MnuItmRefresh";
            this.MnuItmRefresh.ShortcutKeyDisplayString = null;
            this.MnuItmRefresh.Click += new EventHandler(this.MnuItmRefresh_Click);
            this.BtnClose.AccessibleDescription = null;
            this.BtnClose.AccessibleName = null;
            manager.ApplyResources(this.BtnClose, "BtnClose");
            this.BtnClose.BackgroundImage = null;
            this.BtnClose.DialogResult = DialogResult.Cancel;
            this.BtnClose.Font = null;
            this.BtnClose.ForeColor = Color.Black;
            this.BtnClose.Name = "BtnClose";
            this.ttLogDlg.SetToolTip(this.BtnClose, manager.GetString("BtnClose.ToolTip"));
            this.BtnClose.UseVisualStyleBackColor = true;
            this.BtnClose.Click += new EventHandler(this.BtnClose_Click);
            this.BtnRefresh.AccessibleDescription = null;
            this.BtnRefresh.AccessibleName = null;
            manager.ApplyResources(this.BtnRefresh, "BtnRefresh");
            this.BtnRefresh.BackgroundImage = null;
            this.BtnRefresh.Font = null;
            this.BtnRefresh.ForeColor = Color.Black;
            this.BtnRefresh.Name = "BtnRefresh";
            this.ttLogDlg.SetToolTip(this.BtnRefresh, manager.GetString("BtnRefresh.ToolTip"));
            this.BtnRefresh.UseVisualStyleBackColor = true;
            this.BtnRefresh.Click += new EventHandler(this.BtnRefresh_Click);
            this.TxtSearchExpr.AccessibleDescription = null;
            this.TxtSearchExpr.AccessibleName = null;
            manager.ApplyResources(this.TxtSearchExpr, "TxtSearchExpr");
            ((TextBoxBase) this.TxtSearchExpr).BackgroundImage = null;
            this.TxtSearchExpr.Font = null;
            this.TxtSearchExpr.Name = "TxtSearchExpr";
            this.ttLogDlg.SetToolTip(this.TxtSearchExpr, manager.GetString("TxtSearchExpr.ToolTip"));
            this.TxtSearchExpr.TextChanged += new EventHandler(this.TxtSearch_Changed);
            this.TxtSearchExpr.KeyDown += new KeyEventHandler(this.TxtSearch_KeyDown);
            this.LblSearchExpr.AccessibleDescription = null;
            this.LblSearchExpr.AccessibleName = null;
            manager.ApplyResources(this.LblSearchExpr, "LblSearchExpr");
            this.LblSearchExpr.Font = null;
            this.LblSearchExpr.Name = "LblSearchExpr";
            this.ttLogDlg.SetToolTip(this.LblSearchExpr, manager.GetString("LblSearchExpr.ToolTip"));
            this.LblLogMain.AccessibleDescription = null;
            this.LblLogMain.AccessibleName = null;
            manager.ApplyResources(this.LblLogMain, "LblLogMain");
            this.LblLogMain.ForeColor = Color.FromArgb(0, 0x33, 0x99);
            this.LblLogMain.Name = "LblLogMain";
            this.ttLogDlg.SetToolTip(this.LblLogMain, manager.GetString("LblLogMain.ToolTip"));
            this.LblLogSecondary.AccessibleDescription = null;
            this.LblLogSecondary.AccessibleName = null;
            manager.ApplyResources(this.LblLogSecondary, "LblLogSecondary");
            this.LblLogSecondary.Font = null;
            this.LblLogSecondary.ForeColor = Color.Black;
            this.LblLogSecondary.Name = "LblLogSecondary";
            this.ttLogDlg.SetToolTip(this.LblLogSecondary, manager.GetString("LblLogSecondary.ToolTip"));
            this.LogBrowser.AccessibleDescription = null;
            this.LogBrowser.AccessibleName = null;
            this.LogBrowser.AllowWebBrowserDrop = false;
            manager.ApplyResources(this.LogBrowser, "LogBrowser");
            this.LogBrowser.CausesValidation = false;
            this.LogBrowser.ContextMenuStrip = this.CtxMnuLogBrowser;
            this.LogBrowser.IsWebBrowserContextMenuEnabled = false;
            this.LogBrowser.MinimumSize = new Size(20, 20);
            this.LogBrowser.Name = "LogBrowser";
            this.LogBrowser.ScriptErrorsSuppressed = true;
            this.LogBrowser.TabStop = false;
            this.ttLogDlg.SetToolTip(this.LogBrowser, manager.GetString("LogBrowser.ToolTip"));
            this.LogBrowser.WebBrowserShortcutsEnabled = false;
            this.LogBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.LogBrowser_DocumentComplete);
            base.AcceptButton = this.BtnRefresh;
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            manager.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackgroundImage = null;
            base.CancelButton = this.BtnClose;
            base.Controls.Add(this.LblLogSecondary);
            base.Controls.Add(this.LogBrowser);
            base.Controls.Add(this.LblLogMain);
            base.Controls.Add(this.LblSearchExpr);
            base.Controls.Add(this.BtnClose);
            base.Controls.Add(this.BtnRefresh);
            base.Controls.Add(this.TxtSearchExpr);
            this.ForeColor = Color.Black;
            base.Icon = null;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "FrmLogDlg";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            this.ttLogDlg.SetToolTip(this, manager.GetString("$this.ToolTip"));
            base.Resize += new EventHandler(this.OnFormResize);
            base.Load += new EventHandler(this.OnFormLoad);
            this.CtxMnuLogBrowser.ResumeLayout(false);
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The container owns the context menu and tooltip. base.Dispose(true) runs in
                    // finally, so it still runs if disposing them throws.
                    this.DisposeComponents();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
