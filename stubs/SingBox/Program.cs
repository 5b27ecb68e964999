/*
 * STAND-IN for the sing-box proxy core, which no package registry serves. It is not sing-box: it
 * is a small local replacement written for this project so the client can be run and tested here.
 *
 * `sing-box run -c config.json` reads the same config the client generates and does the local work
 * for real:
 * - an HTTP proxy (CONNECT and plain requests) on inbounds[0] listen:listen_port that forwards to
 *   the target and counts the bytes of each connection; SOCKS and set_system_proxy are not done;
 * - route.rules judged by domain, domain_suffix and domain_keyword (rules with other fields, such as
 *   process_path, can't be judged from a request and never match), else route.final;
 * - every outbound except "block" connects directly to the target: no remote VLESS server can be
 *   reached from this machine, so the "vpn" tag only names the route;
 * - the Clash API on experimental.clash_api.external_controller: GET /traffic streams one line
 *   {"up":N,"down":N} a second with the bytes of that second, GET /connections lists the open
 *   connections, DELETE /connections closes them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SingBoxStub
{
    class Rule
    {
        public List<string> Domain = new List<string>(), Suffix = new List<string>(), Keyword = new List<string>();
        public bool Judgeable = true;
        public string Outbound;

        public bool Match(string host)
        {
            if (!Judgeable) return false;
            foreach (string d in Domain) if (host == d) return true;
            foreach (string s in Suffix)
                if (host == s.TrimStart('.') || host.EndsWith(s.StartsWith(".") ? s : "." + s)) return true;
            foreach (string k in Keyword) if (host.Contains(k)) return true;
            return false;
        }
    }

    /// <summary>One proxied connection, as the Clash API lists it.</summary>
    class Link
    {
        public string Id = Guid.NewGuid().ToString(), Host, Outbound;
        public long Up, Down;
        public TcpClient Client, Target;

        public void Close()
        {
            try { Client.Close(); } catch (Exception) { }
            try { if (Target != null) Target.Close(); } catch (Exception) { }
        }
    }

    static class Program
    {
        static readonly List<Rule> rules = new List<Rule>();
        static readonly Dictionary<string, string> outTypes = new Dictionary<string, string>();
        static string final;
        static readonly List<Link> links = new List<Link>();
        static long totalUp, totalDown;

        static int Main(string[] args)
        {
            string path = null;
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == "-c") path = args[i + 1];
            // Only "run" with "-c" is accepted. sing-box itself also has other commands, such as
            // check, format and version, and more run options; these are rejected or ignored here.
            if (args.Length == 0 || args[0] != "run" || path == null)
            {
                Console.Error.WriteLine("usage: sing-box run -c config.json");
                return 2;
            }
            TcpListener proxy, api;
            try
            {
                JObject cfg = JObject.Parse(File.ReadAllText(path));
                foreach (JObject o in (JArray)cfg["outbounds"]) outTypes[(string)o["tag"]] = (string)o["type"];
                JObject route = (JObject)cfg["route"] ?? new JObject();
                foreach (JObject r in (JArray)route["rules"] ?? new JArray())
                {
                    Rule rule = new Rule { Outbound = (string)r["outbound"] };
                    foreach (JProperty p in r.Properties())
                    {
                        if (p.Name == "outbound") continue;
                        List<string> into = p.Name == "domain" ? rule.Domain : p.Name == "domain_suffix" ? rule.Suffix : p.Name == "domain_keyword" ? rule.Keyword : null;
                        if (into == null) { rule.Judgeable = false; continue; }
                        if (p.Value is JArray a) foreach (JToken t in a) into.Add(((string)t).ToLowerInvariant());
                        else into.Add(((string)p.Value).ToLowerInvariant());
                    }
                    rules.Add(rule);
                }
                final = (string)route["final"] ?? (string)cfg["outbounds"][0]["tag"];
                JObject inb = (JObject)cfg["inbounds"][0];
                proxy = Listen((string)inb["listen"] ?? "127.0.0.1", (int)inb["listen_port"]);
                string ctl = (string)cfg.SelectToken("experimental.clash_api.external_controller");
                int colon = ctl.LastIndexOf(':');
                api = Listen(ctl.Substring(0, colon), int.Parse(ctl.Substring(colon + 1)));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("FATAL " + ex.Message);
                return 1;
            }
            Console.WriteLine("sing-box stand-in started");
            Thread t1 = new Thread(delegate () { Accept(api, Api); });
            t1.Start();
            Accept(proxy, Proxy);
            return 0;
        }

        static TcpListener Listen(string host, int port)
        {
            TcpListener l = new TcpListener(IPAddress.Parse(host), port);
            l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            l.Start();
            return l;
        }

        static void Accept(TcpListener l, Action<TcpClient> serve)
        {
            while (true)
            {
                TcpClient c = l.AcceptTcpClient();
                Thread t = new Thread(delegate ()
                {
                    try { serve(c); }
                    catch (Exception) { }
                    finally { c.Close(); }
                });
                t.IsBackground = true;
                t.Start();
            }
        }

        /// <summary>Reads a request head up to the empty line; the lines without their breaks.</summary>
        static List<string> ReadHead(Stream s)
        {
            List<byte> buf = new List<byte>();
            while (buf.Count < 65536)
            {
                int b = s.ReadByte();
                if (b < 0) return null;
                buf.Add((byte)b);
                int n = buf.Count;
                if (n >= 4 && buf[n - 4] == '\r' && buf[n - 3] == '\n' && buf[n - 2] == '\r' && buf[n - 1] == '\n')
                    return new List<string>(Encoding.ASCII.GetString(buf.ToArray(), 0, n - 4).Split(new[] { "\r\n" }, StringSplitOptions.None));
            }
            return null;
        }

        static void Write(Stream s, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        static string Pick(string host)
        {
            foreach (Rule r in rules) if (r.Match(host)) return r.Outbound;
            return final;
        }

        static void Proxy(TcpClient c)
        {
            NetworkStream cs = c.GetStream();
            List<string> head = ReadHead(cs);
            if (head == null) return;
            string[] first = head[0].Split(' ');
            if (first.Length < 3) { Write(cs, "HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n"); return; }
            bool tunnel = first[0] == "CONNECT";
            string host; int port; string request = null;
            if (tunnel)
            {
                int colon = first[1].LastIndexOf(':');
                host = first[1].Substring(0, colon).Trim('[', ']'); port = int.Parse(first[1].Substring(colon + 1));
            }
            else
            {
                Uri u = new Uri(first[1]);
                host = u.Host; port = u.Port;
                StringBuilder sb = new StringBuilder(first[0] + " " + u.PathAndQuery + " " + first[2] + "\r\n");
                for (int i = 1; i < head.Count; i++)
                {
                    string name = head[i].Split(':')[0].Trim().ToLowerInvariant();
                    if (name != "proxy-connection" && name != "connection" && name != "keep-alive") sb.Append(head[i]).Append("\r\n");
                }
                request = sb.Append("Connection: close\r\n\r\n").ToString();
            }
            Link link = new Link { Host = host.ToLowerInvariant(), Client = c };
            link.Outbound = Pick(link.Host);
            string type;
            if (outTypes.TryGetValue(link.Outbound, out type) && type == "block")
            {
                Write(cs, "HTTP/1.1 403 Forbidden\r\nConnection: close\r\n\r\n");
                return;
            }
            try { link.Target = new TcpClient(host, port); }
            catch (SocketException) { Write(cs, "HTTP/1.1 502 Bad Gateway\r\nConnection: close\r\n\r\n"); return; }
            lock (links) links.Add(link);
            try
            {
                NetworkStream ts = link.Target.GetStream();
                if (tunnel) Write(cs, "HTTP/1.1 200 Connection established\r\n\r\n");
                else Count(link, true, Encoding.ASCII.GetByteCount(request), () => Write(ts, request));
                Thread up = new Thread(delegate () { Pump(cs, ts, link, true); });
                up.IsBackground = true;
                up.Start();
                Pump(ts, cs, link, false);
                up.Join();
            }
            finally
            {
                lock (links) links.Remove(link);
                link.Close();
            }
        }

        static void Count(Link link, bool up, int n, Action send)
        {
            send();
            if (up) { Interlocked.Add(ref link.Up, n); Interlocked.Add(ref totalUp, n); }
            else { Interlocked.Add(ref link.Down, n); Interlocked.Add(ref totalDown, n); }
        }

        /// <summary>Copies one direction until it ends, then ends the other side's sending too.</summary>
        static void Pump(Stream from, Stream to, Link link, bool up)
        {
            byte[] buf = new byte[16384];
            try
            {
                int n;
                while ((n = from.Read(buf, 0, buf.Length)) > 0) Count(link, up, n, () => to.Write(buf, 0, n));
            }
            catch (Exception) { }
            try { (up ? link.Target : link.Client).Client.Shutdown(SocketShutdown.Send); }
            catch (Exception) { }
        }

        static void Api(TcpClient c)
        {
            NetworkStream s = c.GetStream();
            List<string> head = ReadHead(s);
            if (head == null) return;
            string[] first = head[0].Split(' ');
            string method = first[0], path = first.Length > 1 ? first[1].Split('?')[0] : "";
            if (method == "GET" && path == "/traffic")
            {
                Write(s, "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nConnection: close\r\n\r\n");
                long lastUp = Interlocked.Read(ref totalUp), lastDown = Interlocked.Read(ref totalDown);
                while (true)
                {
                    Thread.Sleep(1000);
                    long u = Interlocked.Read(ref totalUp), d = Interlocked.Read(ref totalDown);
                    Write(s, JsonConvert.SerializeObject(new { up = u - lastUp, down = d - lastDown }) + "\n");
                    lastUp = u; lastDown = d;
                }
            }
            if (path == "/connections" && method == "GET")
            {
                List<object> list = new List<object>();
                lock (links)
                    foreach (Link l in links)
                        list.Add(new
                        {
                            id = l.Id,
                            metadata = new { network = "tcp", host = l.Host },
                            upload = Interlocked.Read(ref l.Up),
                            download = Interlocked.Read(ref l.Down),
                            chains = new[] { l.Outbound },
                            rule = l.Outbound
                        });
                // The body holds only the connections list. The sing-box Clash API also reports
                // the totals uploadTotal and downloadTotal, which are missing here.
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { connections = list }));
                Write(s, "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                s.Write(body, 0, body.Length);
                return;
            }
            if (path == "/connections" && method == "DELETE")
            {
                List<Link> all;
                lock (links) all = new List<Link>(links);
                foreach (Link l in all) l.Close();
                Write(s, "HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n");
                return;
            }
            // Only /traffic and /connections are served. Other Clash API paths that sing-box
            // answers, such as /version or /proxies, get 404 here.
            Write(s, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        }
    }
}
