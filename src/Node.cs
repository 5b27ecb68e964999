/*
 * One server from the subscription. Parse reads a vless:// link (id@host:port?params#label) and
 * ParseList reads a whole subscription text, plain or base64, one link a line.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NorviZa
{
    public class Node
    {
        public string Label = "", Host = "", Id = "";
        public int Port;
        /// <summary>Milliseconds of the last TCP connect, -1 while unknown or unreachable.</summary>
        public int Ping = -1;
        /// <summary>The link's query parameters (security, sni, fp, pbk, sid, flow, type, path, host, serviceName).</summary>
        public Dictionary<string, string> Q = new Dictionary<string, string>();

        public string P(string key) { string v; return Q.TryGetValue(key, out v) ? v : ""; }

        /// <summary>The short protocol name: VLESS with its transport and security, such as "VLESS WS TLS".</summary>
        public string Kind()
        {
            string t = P("type"), s = P("security");
            return "VLESS" + (t.Length > 0 && t != "tcp" ? " " + t.ToUpperInvariant() : "")
                + (s == "reality" ? " Reality" : s == "tls" ? " TLS" : "");
        }

        /// <summary>A node for a vless:// link, or null for anything else or a link without host and port.</summary>
        public static Node Parse(string link)
        {
            string s = link.Trim();
            if (!s.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)) return null;
            s = s.Substring(8);
            Node n = new Node();
            int h = s.IndexOf('#');
            if (h >= 0) { n.Label = Uri.UnescapeDataString(s.Substring(h + 1)).Trim(); s = s.Substring(0, h); }
            int q = s.IndexOf('?');
            if (q >= 0)
            {
                foreach (string kv in s.Substring(q + 1).Split('&'))
                {
                    int e = kv.IndexOf('=');
                    if (e > 0) n.Q[kv.Substring(0, e)] = Uri.UnescapeDataString(kv.Substring(e + 1).Replace('+', ' '));
                }
                s = s.Substring(0, q);
            }
            s = s.TrimEnd('/');
            int at = s.LastIndexOf('@'), c = s.LastIndexOf(':');
            if (at <= 0 || c < at || !int.TryParse(s.Substring(c + 1), out n.Port)) return null;
            n.Id = Uri.UnescapeDataString(s.Substring(0, at));
            n.Host = s.Substring(at + 1, c - at - 1).Trim('[', ']');
            if (n.Host.Length == 0) return null;
            if (n.Label.Length == 0) n.Label = n.Host + ":" + n.Port;
            return n;
        }

        /// <summary>
        /// The nodes of a subscription text: a list of links as it stands, or, when it holds no
        /// link, its base64 decoding. Lines that are no vless link are skipped.
        /// </summary>
        public static List<Node> ParseList(string text)
        {
            List<Node> list = new List<Node>();
            if (text.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                try
                {
                    string b = text.Trim().Replace('-', '+').Replace('_', '/').Replace("\r", "").Replace("\n", "");
                    text = Encoding.UTF8.GetString(Convert.FromBase64String(b.PadRight((b.Length + 3) / 4 * 4, '=')));
                }
                catch (FormatException) { return list; }
            }
            foreach (string line in text.Split('\n'))
            {
                Node n = Node.Parse(line);
                if (n != null) list.Add(n);
            }
            return list;
        }
    }
}
