/*
 * Builds the window of the transfer app and ties it to the Server object held in sv. The left
 * column shows a QR image and a URL built from the LAN address, sv.Port and sv.Token. The right
 * column lists what sv reports as received and the files the user shares by dragging them in. The
 * Got, GotText and Progress delegates on sv get handlers that use BeginInvoke before they touch
 * any control. The server is started only when the form is first shown, and the LAN address and QR
 * are worked out only after that start succeeds.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PridaRen
{
    internal class MainForm : Form
    {
        /// <summary>
        /// Only Flash uses this, to blink the taskbar button while the window has no focus.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool FlashWindow(IntPtr h, bool inv);

        private static readonly Color Amber = Color.FromArgb(245, 158, 11);
        private static readonly Color Paper = Color.FromArgb(255, 251, 240);
        private static readonly Color Ink = Color.FromArgb(18, 18, 18);

        private readonly Server sv;
        private readonly PictureBox qr;
        private readonly Label url;
        private readonly ListBox got;
        private readonly ListBox outs;
        private readonly Label status;
        private string ip;

        public MainForm(bool localOnly)
        {
            // The server object is created first because SaveDir, Token, Port and the callbacks
            // are set on it or read from it throughout the constructor.
            sv = new Server { LocalOnly = localOnly };

            Text = "ネコおくる（同じ Wi-Fi のスマホ・パソコンとファイルをやりとり）";
            BackColor = Paper;
            Font = new Font("Yu Gothic UI", 9.5f);
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(760, 470);
            MinimumSize = new Size(620, 400);
            AllowDrop = true;
            // Getting the icon from the executable can throw, and the form then keeps its default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // This line only sets the path; the folder link below creates the folder with
            // Directory.CreateDirectory before it opens it.
            sv.SaveDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "ネコおくる");

            qr = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            url = new Label
            {
                AutoSize = false, Height = 40, Dock = DockStyle.Top,
                Font = new Font("Consolas", 9.5f), ForeColor = Color.FromArgb(163, 95, 0),
                Cursor = Cursors.Hand,
            };
            got = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None };
            outs = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, AllowDrop = true };
            status = new Label { Dock = DockStyle.Bottom, Height = 24, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft };

            // ---- 上部バー（応援…押しても出ているネットワーク・合言葉は変わりません）
            var bar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Amber };
            var support = new LinkLabel
            {
                Text = "♥ 応援", Dock = DockStyle.Right, Width = 60, TextAlign = ContentAlignment.MiddleCenter,
                LinkColor = Ink, ActiveLinkColor = Ink,
            };
            support.LinkClicked += (s, e) => Open("https://app-home.example/support/#support");
            bar.Controls.Add(new Label
            {
                Text = "＝・ω・＝  ネコおくる", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0), Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold),
            });
            bar.Controls.Add(support);
            support.BringToFront();

            // ---- 左列：QR・URL・合言葉へのリンク
            var left = new Panel { Dock = DockStyle.Left, Width = 300, Padding = new Padding(12) };
            var lbl = new Label { Dock = DockStyle.Top, Height = 44, Text = "スマホのカメラでこの QR を読むと、\nブラウザで送り受けのページが開きます", Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Bold) };
            var regen = new LinkLabel
            {
                Text = "新しい合言葉にする（前の QR は使えなくなる）",
                Dock = DockStyle.Bottom, Height = 22, LinkColor = Color.DimGray,
            };
            regen.LinkClicked += (s, e) =>
            {
                // Url() puts sv.Token into the URL, so after a new token the QR and the URL label
                // are drawn again through ShowQr.
                sv.Token = Logic.Token(22);
                ShowQr();
                status.Text = "合言葉を変えました。前の QR・URL はもう使えません";
            };
            var help = new LinkLabel
            {
                Text = "スマホで開けないとき", Dock = DockStyle.Bottom, Height = 22,
                LinkColor = Color.FromArgb(163, 95, 0),
            };
            help.LinkClicked += (s, e) =>
            {
                var r = MessageBox.Show(this,
                    "1. スマホとパソコンが同じ Wi-Fi か確かめる（スマホのモバイル通信・VPN はオフに）\n" +
                    "2. 初めて開いたとき出た「アクセスを許可」で、プライベート ネットワークを許可したか\n" +
                    "3. パソコンのネットワークが「パブリック」だと、つながりません。家や会社の Wi-Fi なら「プライベート」にしてください\n\n" +
                    "「はい」で Windows のネットワークの設定を開きます。",
                    "ネコおくる", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                // ms-settings: is the Windows Settings URI scheme, and it is started through the
                // shell like any other target of Open.
                if (r == DialogResult.Yes) Open("ms-settings:network-status");
            };
            qr.Dock = DockStyle.Fill;
            // WinForms docks children in reverse order of adding. So regen, added last, takes the
            // very bottom and lbl the very top, url sits under lbl and help above regen. qr, added
            // first, fills what is left.
            left.Controls.Add(qr);
            left.Controls.Add(help);
            left.Controls.Add(url);
            left.Controls.Add(lbl);
            left.Controls.Add(regen);
            // Copies the same string that the QR holds, which falls back to the loopback address
            // when no LAN IP was found.
            url.Click += (s, e) => { Clipboard.SetText(Url()); status.Text = "URL をコピーしました（ほかのパソコンのブラウザに貼っても使えます）"; };
            new ToolTip().SetToolTip(url, "押すとコピー");

            // ---- 右列：受け取ったもの / 送るもの
            var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(4, 8, 12, 4) };
            // The rows are a 26-pixel header, the received list, a 26-pixel caption and the
            // outgoing list; the two lists split the rest of the height 55/45.
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 45));

            var head = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            var openDir = new LinkLabel { Text = "📂 フォルダを開く", AutoSize = true, Margin = new Padding(12, 4, 0, 0) };
            // Because the folder is created first, the link also works before anything has been
            // received.
            openDir.LinkClicked += (s, e) => { Directory.CreateDirectory(sv.SaveDir); Open(sv.SaveDir); };
            head.Controls.Add(new Label
            {
                Text = "📥 受け取ったもの（ダブルクリックで開く・文字はコピー）",
                AutoSize = true, Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, 4, 0, 0),
            });
            head.Controls.Add(openDir);

            right.Controls.Add(head, 0, 0);
            right.Controls.Add(Box(got), 0, 1);
            right.Controls.Add(new Label
            {
                Text = "📤 スマホへ送るもの（ここにファイルをドラッグ）",
                Dock = DockStyle.Fill, Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.BottomLeft,
            }, 0, 2);
            right.Controls.Add(Box(outs), 0, 3);
            // AddOut looks for this single hint item when it decides whether to clear the list on
            // the first real drop.
            outs.Items.Add("（ファイルをここへドラッグすると、スマホの「受け取る」に出ます）");

            // Docking goes from the last added control to the first. So bar and status span the
            // full width, and the left panel and the Fill-docked right table share the space
            // between them.
            Controls.Add(right);
            Controls.Add(left);
            Controls.Add(status);
            Controls.Add(bar);

            // ---- 受け取ったもの
            got.DoubleClick += (s, e) =>
            {
                // Returns when nothing is selected; a null Path marks a text entry, which is
                // copied instead of opened.
                if (!(got.SelectedItem is Got g)) return;
                if (g.Path != null) Open(g.Path);
                else { Clipboard.SetText(g.Text); status.Text = "文字をコピーしました"; }
            };

            // ---- 送るものはドラッグで追加できます
            DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            DragDrop += (s, e) => AddOut((string[])e.Data.GetData(DataFormats.FileDrop));
            // The list needs its own drag handlers because a drop over it raises the list's events
            // and not the form's.
            outs.DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            outs.DragDrop += (s, e) => AddOut((string[])e.Data.GetData(DataFormats.FileDrop));

            // ---- 通知・進み具合
            sv.Got = (p, n) => BeginInvoke(new Action(() =>
            {
                got.Items.Insert(0, new Got { Path = p, Text = "📄 " + Path.GetFileName(p) + "（" + Logic.Size(n) + "）" });
                status.Text = "受け取りました: " + Path.GetFileName(p);
                Flash();
            }));
            sv.GotText = t => BeginInvoke(new Action(() =>
            {
                got.Items.Insert(0, new Got { Text = t });
                status.Text = "文字を受け取りました（ダブルクリックでコピー）";
                Flash();
            }));
            // The percentage uses integer division and shows 0 when all is zero; for example,
            // d=512 and all=2048 give 25.
            sv.Progress = (n, d, all) => BeginInvoke(new Action(() =>
                status.Text = "受け取り中: " + n + "  " + (all > 0 ? d * 100 / all : 0) + "%"));

            Shown += (s, e) =>
            {
                // If starting fails, its message is shown and the handler returns, so the QR is
                // never drawn and the URL label stays empty.
                try { sv.Start(); }
                catch (Exception ex) { status.Text = ex.Message; return; }
                // In local-only mode ip stays null and Url() uses 127.0.0.1. Otherwise a null from
                // LanIp selects the no-network status, and the QR still shows the loopback URL.
                ip = sv.LocalOnly ? null : LanIp();
                ShowQr();
                status.Text = sv.LocalOnly ? "試し用（このパソコンの中だけで待っています）"
                    : ip == null ? "Wi-Fi・有線LANにつながっていません"
                    : "待っています（初めてのとき Windows の「アクセスを許可」が出たら、プライベートネットワークで許可してください）";
                // Memory is trimmed once the startup work is done.
                Program.Trim();
            };
        }

        private class Got
        {
            public string Path;
            public string Text;
            public override string ToString()
            {
                // File entries carry finished display text that was built when they were inserted.
                if (Path != null) return Text;
                // A text entry shows at most 60 characters and an ellipsis, with newlines turned
                // into spaces; a 75-character message shows its first 60 and then "…".
                return "💬 " + (Text.Length > 60 ? Text.Substring(0, 60) + "…" : Text).Replace("\n", " ");
            }
        }

        private static Panel Box(Control c)
        {
            // The lists have BorderStyle.None, so this one-pixel padding lets the panel's color
            // show around the child as a thin border.
            var p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = Color.FromArgb(224, 214, 194), Margin = new Padding(0, 2, 0, 4) };
            c.Dock = DockStyle.Fill;
            p.Controls.Add(c);
            return p;
        }

        /// <summary>送るものに足す</summary>
        private void AddOut(string[] paths)
        {
            // The list starts with a single hint string; it is cleared only while nothing is shared
            // yet, so later drops append to real entries.
            if (outs.Items.Count == 1 && sv.Out.Count == 0) outs.Items.Clear();
            // File.Exists is false for directories, so dropped folders are skipped without notice.
            // Each existing file is passed to sv.Share and listed with its size.
            foreach (var p in paths.Where(File.Exists))
            {
                sv.Share(p);
                outs.Items.Add("📄 " + Path.GetFileName(p) + "（" + Logic.Size(new FileInfo(p).Length) + "）");
            }
            status.Text = "スマホの「↻ 最新にする」を押すと、受け取れます";
        }

        private string Url() => "http://" + (ip ?? "127.0.0.1") + ":" + sv.Port + "/?k=" + sv.Token;

        private void ShowQr()
        {
            // bits is read as a square grid of n by n cells, where true is drawn black.
            var bits = Qr.Encode(Url());
            int n = bits.GetLength(0), quiet = 4, cell = 8;
            // A 4-cell white margin surrounds the code and each cell is 8 pixels, so n=25 gives a
            // bitmap of (25+8)×8 = 264 pixels on a side.
            var bmp = new Bitmap((n + quiet * 2) * cell, (n + quiet * 2) * cell);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    if (bits[y, x])
                        g.FillRectangle(Brushes.Black, (x + quiet) * cell, (y + quiet) * cell, cell, cell);
            }
            // The old bitmap is disposed only after the PictureBox points to the new one, so the
            // box never shows a disposed image.
            var old = qr.Image;
            qr.Image = bmp;
            if (old != null) old.Dispose();
            url.Text = Url();
        }

        /// <summary>Wi-Fi などで同じネットワークにいる自分の IP を探す</summary>
        private static string LanIp()
        {
            foreach (var nif in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                var props = nif.GetIPProperties();
                if (!props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                                  && !g.Address.Equals(IPAddress.Any))) continue;
                var ipv4 = props.UnicastAddresses
                    .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork && Logic.IsLocal(u.Address));
                if (ipv4 != null) return ipv4.Address.ToString();
            }
            // A null here reaches the Shown handler, which shows the not-connected status, while
            // Url() falls back to loopback.
            return null;
        }

        private void Flash()
        {
            // Nothing flashes when focus is already inside the form.
            if (!ContainsFocus) FlashWindow(Handle, true);
        }

        private static void Open(string u)
        {
            // Process.Start here opens files, folders and URIs through the shell, and any failure
            // is swallowed, so a target that cannot be opened does nothing.
            try { Process.Start(u); } catch { }
        }
    }
}
