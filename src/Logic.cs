using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace PridaRen
{
    // 小さな決まりごと。Server と MainForm から使う。
    internal static class Logic
    {
        private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// A new token of n letters and digits from a cryptographic source. Url() puts it in the
        /// link unescaped, so no other characters are used. Bytes of 248 and above are skipped so
        /// that every character is equally likely (248 = 4 × 62).
        /// </summary>
        public static string Token(int n)
        {
            var sb = new StringBuilder();
            var b = new byte[1];
            using (var rng = RandomNumberGenerator.Create())
                while (sb.Length < n)
                {
                    rng.GetBytes(b);
                    if (b[0] < 248) sb.Append(Letters[b[0] % Letters.Length]);
                }
            return sb.ToString();
        }

        /// <summary>
        /// 同じ建物（LAN）の中のアドレスか。IPv4-mapped addresses, which the DualMode listener
        /// reports for IPv4 phones, are judged as their IPv4 address.
        /// </summary>
        public static bool IsLocal(IPAddress a)
        {
            if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
            if (IPAddress.IsLoopback(a)) return true;
            var b = a.GetAddressBytes();
            if (a.AddressFamily == AddressFamily.InterNetwork)
                return b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16)
                    || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
            // fe80::/10 と fc00::/7
            return (b[0] == 0xFE && (b[1] & 0xC0) == 0x80) || (b[0] & 0xFE) == 0xFC;
        }

        /// <summary>"/path?a=b&amp;c=d" の名前と値。どちらも %xx を戻す</summary>
        public static Dictionary<string, string> Query(string target)
        {
            var d = new Dictionary<string, string>();
            int i = target.IndexOf('?');
            if (i < 0) return d;
            foreach (var part in target.Substring(i + 1).Split('&'))
            {
                if (part.Length == 0) continue;
                int e = part.IndexOf('=');
                string name = e < 0 ? part : part.Substring(0, e), value = e < 0 ? "" : part.Substring(e + 1);
                d[Uri.UnescapeDataString(name)] = Uri.UnescapeDataString(value);
            }
            return d;
        }

        public static string PathOf(string target)
        {
            int i = target.IndexOf('?');
            return i < 0 ? target : target.Substring(0, i);
        }

        /// <summary>
        /// The token check. Every character of b is compared whatever the result so far, so the
        /// time taken does not tell where the two differ.
        /// </summary>
        public static bool Same(string a, string b)
        {
            if (a == null) return false;
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < b.Length; i++) diff |= (i < a.Length ? a[i] : 0) ^ b[i];
            return diff == 0;
        }

        /// <summary>JSON の文字列（" つき）</summary>
        public static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>The rule of size() in the page: whole KB under 1 MiB, else MB with one decimal.</summary>
        public static string Size(long n)
        {
            return n < 1048576 ? (n / 1024.0).ToString("F0", CultureInfo.InvariantCulture) + " KB"
                               : (n / 1048576.0).ToString("F1", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>
        /// filename* carries the real name in UTF-8 (日本語の名前も); the plain filename is a fallback
        /// for old browsers, with everything outside printable ASCII and " \ replaced.
        /// </summary>
        public static string Disposition(string name)
        {
            var plain = new StringBuilder();
            foreach (char c in name) plain.Append(c < ' ' || c > '~' || c == '"' || c == '\\' ? '_' : c);
            return "attachment; filename=\"" + plain + "\"; filename*=UTF-8''" + Uri.EscapeDataString(name);
        }

        /// <summary>Windows が作れる名前にする。道のりは捨てて、最後の名前だけ残す</summary>
        public static string SafeName(string name)
        {
            name = name ?? "";
            name = name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            var sb = new StringBuilder();
            foreach (char c in name) sb.Append(c < ' ' || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c);
            name = sb.ToString().Trim(' ', '.');
            return name.Length == 0 ? "受け取ったファイル" : name;
        }

        /// <summary>name、または使われていない「name (2).ext」「name (3).ext」…</summary>
        public static string Unique(string name, Func<string, bool> taken)
        {
            if (!taken(name)) return name;
            string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
            for (int i = 2; ; i++)
            {
                var n = stem + " (" + i + ")" + ext;
                if (!taken(n)) return n;
            }
        }
    }
}
