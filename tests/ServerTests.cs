/*
 * Exercises Server over real loopback HTTP, plus the Logic and Qr helpers. xUnit builds a new
 * instance for each test, so every test gets its own started Server, random save folder and token,
 * and Dispose removes the folder. Ask is the only client: it writes a raw request with a chosen
 * Content-Length, half-closes, reads until the server closes, then splits status, head and body.
 * The Got and GotText callbacks store what the server reports so tests can assert on it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PridaRen
{
    // スマホの代わりに素の HTTP で Server に話しかける
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Only a name; ComputerSendsFile creates the folder itself before writing into it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Server sv;
        private string got, text;

        public ServerTests()
        {
            sv = new Server { LocalOnly = true, SaveDir = dir, Got = (p, n) => got = p, GotText = t => text = t };
            sv.Start();
        }

        /// <summary>
        /// Errors are swallowed because a test may never have made the folder.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        /// <summary>
        /// length lets a test declare more bytes than it sends, for the cut-upload and too-large
        /// cases.
        /// </summary>
        private (int code, string head, byte[] body) Ask(string method, string target, byte[] body = null, long? length = null)
        {
            body = body ?? new byte[0];
            using (var c = new TcpClient("127.0.0.1", sv.Port))
            {
                var s = c.GetStream();
                var h = Encoding.ASCII.GetBytes(method + " " + target + " HTTP/1.1\r\nContent-Length: " + (length ?? body.Length) + "\r\n\r\n");
                s.Write(h, 0, h.Length);
                s.Write(body, 0, body.Length);
                // Half-closing ends the request stream, so a short body reaches end of input
                // instead of waiting, and CopyTo returns once the server closes.
                c.Client.Shutdown(SocketShutdown.Send);
                var ms = new MemoryStream();
                s.CopyTo(ms);
                var all = ms.ToArray();
                int e = 0;
                while (all[e] != 13 || all[e + 1] != 10 || all[e + 2] != 13 || all[e + 3] != 10) e++;
                var head = Encoding.UTF8.GetString(all, 0, e);
                // Status sits after "HTTP/1.1 ": "HTTP/1.1 403 Forbidden" gives 403.
                return (int.Parse(head.Substring(9, 3)), head, all.Skip(e + 4).ToArray());
            }
        }

        /// <summary>
        /// Read on each use, so after Token is replaced K carries the new value.
        /// </summary>
        private string K => "k=" + sv.Token;

        [Fact]
        public void PageOpensWithToken()
        {
            var r = Ask("GET", "/?" + K);
            Assert.Equal(200, r.code);
            Assert.Contains("<title>ネコおくる</title>", Encoding.UTF8.GetString(r.body));
        }

        [Fact]
        public void PhoneSendsFile()
        {
            var r = Ask("POST", "/up?" + K + "&n=" + Uri.EscapeDataString("写真 1.jpg"), new byte[] { 1, 2, 3 });
            Assert.Equal(200, r.code);
            var dest = Path.Combine(dir, "写真 1.jpg");
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(dest));
            Assert.Equal(dest, got);
        }

        [Fact]
        public void PhoneSendsText()
        {
            Assert.Equal(200, Ask("POST", "/text?" + K, Encoding.UTF8.GetBytes("こんにちは https://a.example/")).code);
            Assert.Equal("こんにちは https://a.example/", text);
        }

        [Fact]
        public void ComputerSendsFile()
        {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "メモ.txt");
            File.WriteAllBytes(path, new byte[2048]);
            int id = sv.Share(path);
            // 2048 bytes is under 1 MiB, so the size reads 2048/1024 = "2 KB".
            Assert.Equal("[{\"id\":" + id + ",\"name\":\"メモ.txt\",\"size\":\"2 KB\"}]", Encoding.UTF8.GetString(Ask("GET", "/list?" + K).body));
            var r = Ask("GET", "/dl?" + K + "&id=" + id);
            Assert.Equal(2048, r.body.Length);
            Assert.Contains("filename*=UTF-8''%E3%83%A1%E3%83%A2.txt", r.head);

            // A second drop adds to the list and does not take the first entry for the hint.
            using (var w = new Window())
            {
                w.Drop(path);
                w.Drop(path);
                // outs is private, so it is read by reflection; two drops of one path must give
                // two entries.
                Assert.Equal(2, ((ListBox)typeof(MainForm).GetField("outs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w)).Items.Count);
            }
        }

        private class Window : MainForm
        {
            public Window() : base(true) { }
            public void Drop(string path) => OnDragDrop(new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        }

        [Fact]
        public void WrongOrOldTokenIsRefused()
        {
            Assert.Equal(403, Ask("GET", "/?k=wrong").code);
            var old = K;
            // Replacing Token must make the old link fail at once.
            sv.Token = Logic.Token(22);
            Assert.Equal(403, Ask("GET", "/?" + old).code);
            Assert.Equal(200, Ask("GET", "/?" + K).code);
        }

        [Fact]
        public void QrStartsWithFinderPattern()
        {
            // Top-left finder: row 0 columns 0 to 6 dark, column 7 light separator, (1,1) light
            // ring, (3,3) dark centre; with the quiet zone left in, row 0 would be light.
            var bits = Qr.Encode("http://192.168.1.5:53917/?k=abcdefghijklmnopqrstuv");
            Assert.Equal(bits.GetLength(0), bits.GetLength(1));
            for (int x = 0; x < 7; x++) Assert.True(bits[0, x]);
            Assert.False(bits[0, 7]);
            Assert.False(bits[1, 1]);
            Assert.True(bits[3, 3]);
        }

        [Fact]
        public void UploadTakenNameAndCutBody()
        {
            Ask("POST", "/up?" + K + "&n=a.txt", new byte[] { 1 });
            Assert.Contains("a (2).txt", Encoding.UTF8.GetString(Ask("POST", "/up?" + K + "&n=a.txt", new byte[] { 2 }).body));
            // 1000 bytes declared but only 10 sent: expects 500 and neither the file nor its .part
            // left behind.
            Assert.Equal(500, Ask("POST", "/up?" + K + "&n=cut.bin", new byte[10], 1000).code);
            Assert.False(File.Exists(Path.Combine(dir, "cut.bin")));
            Assert.False(File.Exists(Path.Combine(dir, "cut.bin.part")));
        }

        [Fact]
        public void RefusedRequests()
        {
            // Declares 1048577 bytes, one over 1 MiB, with an empty body; the refusal comes from
            // the header alone.
            Assert.Equal(413, Ask("POST", "/text?" + K, null, (1 << 20) + 1).code);
            Assert.Equal(404, Ask("GET", "/dl?" + K + "&id=99").code);
            Assert.Equal(404, Ask("GET", "/favicon.ico").code);
        }

        [Fact]
        public void Rules()
        {
            Assert.True(Logic.IsLocal(IPAddress.Parse("::ffff:192.168.1.20")));
            Assert.True(Logic.IsLocal(IPAddress.Loopback));
            Assert.False(Logic.IsLocal(IPAddress.Parse("8.8.8.8")));

            // After the last separator "c:d*.txt ." remains; : and * become _, then trailing space
            // and dot are trimmed.
            Assert.Equal("c_d_.txt", Logic.SafeName("../..\\c:d*.txt ."));
            Assert.NotEqual("", Logic.SafeName(""));

            // %2B must decode to +, not to a space.
            var q = Logic.Query("/up?k=a%2Bb&n=%E5%86%99%E7%9C%9F%20x.jpg");
            Assert.Equal("a+b", q["k"]);
            Assert.Equal("写真 x.jpg", q["n"]);

            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes a decimal comma; Size uses the invariant culture, so 1048575 rounds to
            // "1024 KB" and 1572864 gives "1.5 MB".
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("1024 KB", Logic.Size(1048575));
                Assert.Equal("1.5 MB", Logic.Size(1572864));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }
    }
}
