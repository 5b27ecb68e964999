/*
 * The servers part of the main form: the subscription loaded into nodes, the current server, and
 * the ping of every server with the automatic choice of the fastest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NorviZa
{
    public partial class MainForm
    {
        public List<Node> nodes = new List<Node>();
        public Node curNode;
        public string pingNote = "";
        volatile bool pinging;

        /// <summary>The body of an http(s) address as UTF-8 text, fetched directly.</summary>
        static string Fetch(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Proxy = null; req.Timeout = 8000; req.ReadWriteTimeout = 8000;
            req.UserAgent = "ValteRen/2.4.3";
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Reads the subscription in cfg["sub"], fetched when it is an http(s) address, and keeps the
        /// remembered server current (else the first one). A link that can't be read gives no servers.
        /// </summary>
        public void LoadNodes()
        {
            string sub = cfg["sub"].Trim();
            List<Node> list = new List<Node>();
            try
            {
                if (sub.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || sub.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    sub = Fetch(sub);
                list = Node.ParseList(sub);
            }
            catch (Exception) { }
            nodes = list;
            string want = cfg.ContainsKey("node") ? cfg["node"] : "";
            curNode = list.Find(n => n.Label == want) ?? (list.Count > 0 ? list[0] : null);
            hintText = curNode == null ? NoServer : "";
        }

        public void PickNode(Node n)
        {
            curNode = n;
            cfg["node"] = n.Label;
            SaveCfg();
            hintText = "";
            if (Core.Running) Reconnect();
        }

        /// <summary>The TCP connect time to the server in milliseconds, -1 when it fails within 3 s.</summary>
        static int Ping(Node n)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    IAsyncResult ar = c.BeginConnect(n.Host, n.Port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(3000)) return -1;
                    c.EndConnect(ar);
                    return (int)sw.ElapsedMilliseconds;
                }
            }
            catch (Exception) { return -1; }
        }

        /// <summary>Pings every server off the UI thread; with "auto" on, the fastest becomes current.</summary>
        public void PingAll()
        {
            if (pinging) return;
            pinging = true;
            List<Node> list = nodes;
            pingNote = "Проверяю…";
            Background(delegate
            {
                try
                {
                    Node best = null;
                    int ok = 0;
                    for (int i = 0; i < list.Count; i++)
                    {
                        pingNote = "Проверяю " + (i + 1) + " из " + list.Count + "…";
                        dirty = true;
                        list[i].Ping = Ping(list[i]);
                        if (list[i].Ping < 0) continue;
                        ok++;
                        if (best == null || list[i].Ping < best.Ping) best = list[i];
                    }
                    pingNote = list.Count == 0 ? "Список серверов пуст" : "Отвечают " + ok + " из " + list.Count;
                    bool auto = !cfg.ContainsKey("auto") || cfg["auto"] == "1";
                    if (auto && best != null && best != curNode) { PickNode(best); pingNote += " · выбран " + best.Label; }
                }
                finally { pinging = false; }
            });
        }
    }
}
