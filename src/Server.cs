/*
 * Runs a small HTTP/1.1 server over raw TCP so a phone on the local network can send files and
 * text to this PC and download files the PC offers. Start binds a listener and starts a background
 * accept loop. Each connection is served on the thread pool by Handle, which reads the request
 * line and headers, checks the remote address and the "k" token, then routes by method and path.
 * Share fills the locked Out list that the /list and /dl handlers read. Received data is reported
 * through the Got, GotText and Progress callbacks, which run on thread-pool threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PridaRen
{
    // スマホから来る小窓側。ファイルと文字をパソコンへ受け取り、
    // パソコンから出すファイルをスマホへ渡す。
    internal class Server
    {
        /// <summary>
        /// Null until Start binds a port; Loop accepts from it until it stops.
        /// </summary>
        private TcpListener lis;
        public int Port;
        public bool LocalOnly;
        /// <summary>
        /// Made once per instance; every route except favicon needs it as the "k" query value.
        /// </summary>
        public string Token = Logic.Token(22);
        public string SaveDir;                 // 受け取ったものを入れる場所
        public Action<string, long> Got;       // 受け取ったファイルを知らせる
        public Action<string> GotText;         // 受け取った文（URL など）を知らせる
        public Action<string, long, long> Progress; // やりとりの進み具合を知らせる

        /// <summary>
        /// Read by handler threads while Share adds to it, so every access locks the list itself.
        /// </summary>
        public readonly List<Shared> Out = new List<Shared>();
        /// <summary>
        /// Ids start at 1, so an id of 0 from a failed parse in /dl matches no entry.
        /// </summary>
        private int nextId = 1;

        public void Start()
        {
            // The fixed ports are tried first, and 0 lets the OS pick any free port. Port is read
            // back from the bound endpoint, so it holds the real number in every case.
            int[] ports = new[] { 53917, 53918, 53919, 0 };
            foreach (int p in ports)
            {
                // A port that cannot be bound closes its socket and leaves lis null, so the next
                // port is tried.
                try
                {
                    // LocalOnly（スマホをつながない時）は 127.0.0.1 だけ。
                    lis = LocalOnly ? new TcpListener(IPAddress.Loopback, p)
                                   : new TcpListener(IPAddress.IPv6Any, p);
                    // With DualMode, an IPv6 "any" socket also accepts IPv4 clients, whose
                    // addresses appear as IPv4-mapped IPv6.
                    if (!LocalOnly) lis.Server.DualMode = true;
                    lis.Start();
                    Port = ((IPEndPoint)lis.LocalEndpoint).Port;
                    break;
                }
                catch (SocketException) { lis?.Server.Close(); lis = null; }
            }
            if (lis == null) throw new InvalidOperationException("待ち受けを始められませんでした");

            // A background thread does not keep the process alive on exit.
            new Thread(Loop) { IsBackground = true }.Start();
        }

        // 送ったファイルを「配る」列に並べる。スマホが引き取りに来る。
        public int Share(string path)
        {
            var info = new FileInfo(path);
            // Size is taken when the file is shared; /dl later sends the file's length at download
            // time.
            var s = new Shared { Id = nextId++, Path = path, Name = info.Name, Size = info.Length };
            lock (Out) Out.Add(s);
            return s.Id;
        }

        private void Loop()
        {
            while (true)
            {
                TcpClient c;
                // AcceptTcpClient throws once the listener is stopped, and any exception there
                // ends the loop.
                try { c = lis.AcceptTcpClient(); }
                catch { break; } // 待ち受けが止まった
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // Handler exceptions are swallowed so one bad connection cannot end the
                    // process, and the client is closed either way.
                    try { Handle(c); } catch { }
                    finally { c.Close(); }
                });
            }
        }

        /// <summary>
        /// Order matters: the address is checked before anything is read, favicon is answered
        /// before the token check, and no route is reached without the token.
        /// </summary>
        private void Handle(TcpClient c)
        {
            var remote = ((IPEndPoint)c.Client.RemoteEndPoint).Address;
            var st = c.GetStream();
            // This applies to every read, including upload bodies: a 30-second stall raises
            // IOException, which ends the upload.
            st.ReadTimeout = 30000;

            // 同じ建物の外から来た人は、答えない。
            if (!Logic.IsLocal(remote)) { Send(st, 403, "text/plain", "forbidden"); return; }

            string first = ReadLine(st);
            if (first == null) return;
            // For example, "POST /up?k=abc&n=a.jpg HTTP/1.1" gives method "POST" and target
            // "/up?k=abc&n=a.jpg".
            var f = first.Split(' ');
            if (f.Length < 2) return;
            string method = f[0], target = f[1];

            long length = 0;
            string line;
            // Headers are read up to the blank line. Only Content-Length is kept, 15 being the
            // length of "Content-Length:". A missing or unparsable value leaves length at 0.
            while (!string.IsNullOrEmpty(line = ReadLine(st)))
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    long.TryParse(line.Substring(15).Trim(), out length);

            var q = Logic.Query(target);                  // target = "/path?a=b"
            var path = Logic.PathOf(target);
            // k stays null when the query has no "k".
            string k; q.TryGetValue("k", out k);

            // icon の要求には、合言葉なしでも 404 を返す。
            if (path == "/favicon.ico") { Send(st, 404, "text/plain", ""); return; }

            // 入口。これがなければ、同じ建物の誰でも好きにできる。
            if (!Logic.Same(k, Token))
            {
                Send(st, 403, "text/html; charset=utf-8",
                    "<meta name=viewport content=\"width=device-width\"><p style=\"font:16px sans-serif;padding:20px\">合言葉がちがいます。パソコンのネコおくるに出ている QR コードを、もう一度読んでください。</p>");
                return;
            }

            // The page is only served with the token, and its script reads k back from its own
            // URL.
            if (method == "GET" && path == "/") { Send(st, 200, "text/html; charset=utf-8", Page.Html); return; }

            if (method == "GET" && path == "/list")
            {
                string json;
                // The JSON is built by hand, and "size" is the formatted text from Logic.Size,
                // which the page shows as-is.
                lock (Out) json = "[" + string.Join(",",
                    Out.Select(s => "{\"id\":" + s.Id + ",\"name\":" + Logic.Json(s.Name) + ",\"size\":" + Logic.Json(Logic.Size(s.Size)) + "}")) + "]";
                Send(st, 200, "application/json; charset=utf-8", json); return;
            }

            if (method == "GET" && path == "/dl")
            {
                Shared s;
                // A missing or non-numeric id parses to 0, which finds nothing and gives 404.
                int id; int.TryParse(q.ContainsKey("id") ? q["id"] : "", out id);
                lock (Out) s = Out.FirstOrDefault(x => x.Id == id);
                // A listed entry whose file has since been deleted also gives 404.
                if (s == null || !File.Exists(s.Path)) { Send(st, 404, "text/plain; charset=utf-8", "見つかりません"); return; }
                using (var src = File.OpenRead(s.Path))
                {
                    // The header is written here rather than through Send so the body can be
                    // streamed in 64 KiB chunks.
                    string head = "HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: " + src.Length +
                                  "\r\nContent-Disposition: " + Logic.Disposition(s.Name) + "\r\nConnection: close\r\n\r\n";
                    var hb = Encoding.UTF8.GetBytes(head);
                    st.Write(hb, 0, hb.Length);
                    src.CopyTo(st, 1 << 16);
                }
                return;
            }

            if (method == "POST" && path == "/up")
            {
                Directory.CreateDirectory(SaveDir);
                // want is null when "n" is absent.
                string want; q.TryGetValue("n", out want);
                // The uniqueness test checks the final name, so an existing received file is never
                // overwritten, and its ".part" name, so an upload still arriving is not shared.
                string safe = Logic.Unique(Logic.SafeName(want), n => File.Exists(Path.Combine(SaveDir, n)) || File.Exists(Path.Combine(SaveDir, n + ".part")));
                var dest = Path.Combine(SaveDir, safe);
                var tmp = dest + ".part";

                long done = 0;
                try
                {
                    using (var o = File.Create(tmp))
                    {
                        var buf = new byte[1 << 16];
                        long reported = 0;
                        // Exactly Content-Length bytes are read, each read capped at what remains.
                        // Progress fires once more than 1 MiB has arrived since the last report.
                        // With full 64 KiB reads, that means after 17 chunks (1,114,112 bytes),
                        // then every 17 chunks after that.
                        while (done < length)
                        {
                            int n = st.Read(buf, 0, (int)Math.Min(buf.Length, length - done));
                            if (n <= 0) break;
                            o.Write(buf, 0, n); done += n;
                            if (Progress != null && done - reported > 1048576) { reported = done; Progress(safe, done, length); }
                        }
                    }
                    // A short body reaches the catch below, which deletes the ".part" file and
                    // answers 500.
                    if (done < length) throw new IOException("途中で切れました");
                    // The rename happens only after the full body is written, so dest never holds
                    // partial data.
                    File.Move(tmp, dest);
                }
                catch (Exception) { try { File.Delete(tmp); } catch { } Send(st, 500, "application/json", "{\"ok\":false}"); return; }
                if (Got != null) Got(dest, done);
                Send(st, 200, "application/json; charset=utf-8", "{\"ok\":true,\"name\":" + Logic.Json(safe) + "}"); return;
            }

            if (method == "POST" && path == "/text")
            {
                // The limit is 1 << 20 = 1,048,576 bytes. Below it, the buffer is sized from the
                // declared length, so 0 delivers an empty string.
                if (length > 1 << 20) { Send(st, 413, "text/plain", "too large"); return; } // 1MB まで
                var body = new byte[length];
                int got = 0;
                while (got < length)
                {
                    // The int cast holds because length is at most 1 MiB. If the client closes
                    // early, only the bytes received are decoded.
                    int n = st.Read(body, got, (int)length - got);
                    if (n <= 0) break;
                    got += n;
                }
                if (GotText != null) GotText(Encoding.UTF8.GetString(body, 0, got));
                Send(st, 200, "application/json", "{\"ok\":true}"); return;
            }

            Send(st, 404, "text/plain", "not found");
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the header block is consumed, and the body read
        /// later starts exactly after the blank line. Each byte is cast straight to char. A line
        /// over 8192 chars, or end of stream with nothing read, returns null, which Handle treats
        /// as the end.
        /// </summary>
        private static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                if (b == '\n') return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
                if (sb.Length > 8192) return null;
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        /// <summary>
        /// Any code other than 200 gets the reason text "Error". Content-Length counts UTF-8 bytes,
        /// not chars.
        /// </summary>
        private static void Send(Stream s, int code, string type, string body)
        {
            var b = Encoding.UTF8.GetBytes(body);
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " " + (code == 200 ? "OK" : "Error") +
                "\r\nContent-Type: " + type + "\r\nContent-Length: " + b.Length +
                "\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n");
            s.Write(head, 0, head.Length); s.Write(b, 0, b.Length);
        }
    }

    /// <summary>
    /// Holds the one page served at "/". Its script adds k to every request. It uploads chosen
    /// files one at a time, each next() starting after the previous load or error. It reloads the
    /// list on the button and whenever the tab becomes visible.
    /// </summary>
    internal static class Page
    {
        public const string Html = @"<!DOCTYPE html><html lang=""ja""><head><meta charset=""UTF-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1""><title>ネコおくる</title>
<style>
:root{--bg:#fffbf0;--ink:#121212;--soft:#6b6b6b;--line:#ece5d6;--amber:#f59e0b;--card:#fff}
@media (prefers-color-scheme:dark){:root{--bg:#1d1a17;--ink:#f2eee8;--soft:#a8a096;--line:#3a332c;--card:#26221e}}
*{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--ink);font:16px/1.6 -apple-system,'Hiragino Sans','Yu Gothic UI',system-ui,sans-serif}
header{background:var(--amber);color:#121212;padding:12px 16px;font-weight:800;font-size:18px}
main{max-width:560px;margin:0 auto;padding:14px 16px 40px}
section{background:var(--card);border:1px solid var(--line);border-radius:14px;padding:14px;margin:0 0 14px}
h2{font-size:16px;margin:0 0 10px}
.big{display:block;width:100%;padding:16px;border:0;border-radius:12px;background:var(--amber);color:#121212;font:inherit;font-weight:800;font-size:17px;text-align:center;cursor:pointer}
input[type=file]{display:none}textarea{width:100%;min-height:70px;border:1px solid var(--line);border-radius:10px;padding:8px;font:inherit;background:var(--bg);color:var(--ink)}
.row{display:flex;gap:8px;align-items:center;justify-content:space-between;padding:8px 0;border-top:1px solid var(--line)}.row:first-child{border-top:0}
.nm{overflow:hidden;text-overflow:ellipsis;white-space:nowrap;flex:1}.sz{color:var(--soft);font-size:13px;white-space:nowrap}
.bar{height:6px;background:var(--line);border-radius:3px;overflow:hidden;margin-top:4px}.bar i{display:block;height:100%;width:0;background:var(--amber)}
a.dl{background:var(--amber);color:#121212;border-radius:8px;padding:6px 12px;text-decoration:none;font-weight:700;font-size:14px}
.sm{font-size:13px;color:var(--soft)}button.sub{margin-top:8px;padding:10px;border:1px solid var(--line);border-radius:10px;background:var(--card);color:var(--ink);font:inherit;width:100%}
</style></head><body><header>＝・ω・＝ ネコおくる</header><main>
<section><h2>📤 パソコンへ送る</h2><label class=""big"" for=""f"">写真やファイルを選ぶ</label><input id=""f"" type=""file"" multiple><div id=""ups""></div></section>
<section><h2>💬 文字を送る（URL やメモ）</h2><textarea id=""tx"" placeholder=""ここに貼って送る""></textarea><button class=""sub"" id=""ts"">パソコンへ送る</button><div class=""sm"" id=""tm""></div></section>
<section><h2>📥 パソコンから受け取る</h2><div id=""dl""><div class=""sm"">読み込み中…</div></div><button class=""sub"" id=""rf"">↻ 最新にする</button><div class=""sm"">iPhone は「ファイル」アプリの「ダウンロード」に入ります。写真は開いて共有 →「画像を保存」で写真アプリへ。</div></section>
<p class=""sm"">同じ Wi-Fi の中だけでやりとりします。インターネットには送りません。</p>
</main><script>
var k=new URLSearchParams(location.search).get('k')||'';
function el(t,c,x){var e=document.createElement(t);if(c)e.className=c;if(x!=null)e.textContent=x;return e}
function size(n){return n<1048576?(n/1024).toFixed(0)+' KB':(n/1048576).toFixed(1)+' MB'}
document.getElementById('f').onchange=function(){var fs=[].slice.call(this.files);this.value='';next();
 function next(){var f=fs.shift();if(!f)return;var r=el('div','row'),nm=el('div','nm',f.name),sz=el('div','sz',size(f.size)),w=el('div');w.style.flex='1';var bar=el('div','bar'),i=el('i');bar.appendChild(i);w.appendChild(nm);w.appendChild(bar);r.appendChild(w);r.appendChild(sz);document.getElementById('ups').prepend(r);
  var x=new XMLHttpRequest();x.open('POST','/up?k='+encodeURIComponent(k)+'&n='+encodeURIComponent(f.name));
  x.upload.onprogress=function(e){if(e.lengthComputable)i.style.width=(e.loaded/e.total*100)+'%'};
  x.onload=function(){if(x.status==200){i.style.width='100%';sz.textContent='✅ 送りました'}else sz.textContent='✕ 失敗';next()};
  x.onerror=function(){sz.textContent='✕ 失敗（同じ Wi-Fi か確かめて）';next()};x.send(f)}};
document.getElementById('ts').onclick=function(){var t=document.getElementById('tx').value;if(!t.trim())return;fetch('/text?k='+encodeURIComponent(k),{method:'POST',body:t}).then(function(r){document.getElementById('tm').textContent=r.ok?'✅ 送りました（パソコンでコピーできます）':'✕ 失敗';if(r.ok)document.getElementById('tx').value=''})};
function load(){fetch('/list?k='+encodeURIComponent(k)).then(function(r){return r.json()}).then(function(a){var d=document.getElementById('dl');d.textContent='';if(!a.length){d.appendChild(el('div','sm','パソコンのネコおくるの窓にファイルを入れると、ここに出ます'));return}
 a.forEach(function(s){var r=el('div','row'),w=el('div');w.style.flex='1';w.style.minWidth='0';w.appendChild(el('div','nm',s.name));w.appendChild(el('div','sz',s.size));var b=el('a','dl','受け取る');b.href='/dl?k='+encodeURIComponent(k)+'&id='+s.id;b.setAttribute('download',s.name);r.appendChild(w);r.appendChild(b);d.appendChild(r)})}).catch(function(){})}
document.getElementById('rf').onclick=load;document.addEventListener('visibilitychange',function(){if(!document.hidden)load()});load();
</script></body></html>";
    }
}
