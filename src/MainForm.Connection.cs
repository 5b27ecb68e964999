/*
 * The connection part of the main form: connecting and disconnecting through Core, the core config
 * generated from the settings, the chosen server, the services and the apps, the session figures
 * the overview shows, the live connection list, the protection check and -cfg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace NorviZa
{
    public partial class MainForm
    {
        public volatile bool busy, protectBusy;
        public string busyText = "", hintText = "", ipText = "", protectText = "";
        public DateTime since = DateTime.Now;
        public List<Conn> conns = new List<Conn>();
        /// <summary>True from a successful connect until its session is recorded.</summary>
        volatile bool inSession;
        /// <summary>Grows with every connect and disconnect, so a poller of an older session stops.</summary>
        int session;
        long startDown, startUp;

        const string NoServer = "Сервер не выбран — добавь подписку в настройках";

        /// <summary>Connects when off and disconnects when on, off the UI thread.</summary>
        public void Toggle()
        {
            if (busy) return;
            bool on = Core.Running;
            busy = true;
            busyText = on ? "Отключаюсь…" : "Подключаюсь…";
            Background(delegate { try { if (on) Disconnect(); else Connect(); } finally { busy = false; } });
        }

        /// <summary>Restarts a running core with a fresh config.</summary>
        public void Reconnect()
        {
            if (busy || !inSession) return;
            busy = true;
            busyText = "Применяю настройки…";
            Background(delegate
            {
                try
                {
                    string err = Core.Start(BuildConfig());
                    if (err != null) { EndSession(); hintText = err; }
                }
                finally { busy = false; }
            });
        }

        void Connect()
        {
            if (curNode == null) { hintText = NoServer; return; }
            string err = Core.Start(BuildConfig());
            if (err != null) { hintText = err; return; }
            hintText = "";
            since = DateTime.Now;
            startDown = Live.DownTotal; startUp = Live.UpTotal;
            inSession = true;
            int s = Interlocked.Increment(ref session);
            Live.Begin();
            Background(delegate { ipText = NetCheck.TunnelIp() ?? ""; });
            Background(delegate
            {
                while (s == session && Core.Running) { conns = Conns.Fetch(); dirty = true; Thread.Sleep(1000); }
                // The core went away by itself: the session ends here.
                if (s == session) { EndSession(); hintText = "Ядро остановилось"; }
            });
            Report("Подключено: " + curNode.Label);
        }

        void Disconnect()
        {
            EndSession();
            Report("Отключено");
        }

        void EndSession()
        {
            Interlocked.Increment(ref session);
            Live.End();
            Core.Stop();
            conns = new List<Conn>();
            ipText = "";
            if (!inSession) return;
            inSession = false;
            Stats.Record(since, DateTime.Now - since, Live.DownTotal - startDown, Live.UpTotal - startUp);
        }

        public string TimerText()
        {
            if (!Core.Running) return "00:00:00";
            TimeSpan t = DateTime.Now - since;
            return ((int)t.TotalHours).ToString("00") + t.ToString(@"\:mm\:ss");
        }

        public string ProtocolText() { return curNode == null ? "—" : curNode.Kind(); }
        public string ServerShort() { return curNode == null ? "—" : curNode.Label; }
        public string LatencyText() { return curNode == null || curNode.Ping < 0 ? "пинг —" : "пинг " + curNode.Ping + " мс"; }

        public void CloseAllConns()
        {
            Background(delegate
            {
                bool ok = Conns.CloseAll();
                conns = Conns.Fetch();
                Report(ok ? "Все соединения закрыты" : "Не удалось закрыть соединения");
            });
        }

        /// <summary>Compares the exit address through the tunnel, and its DNS, with the direct one.</summary>
        public void CheckProtection()
        {
            if (protectBusy) return;
            protectBusy = true;
            Background(delegate
            {
                try
                {
                    string tun = NetCheck.TunnelIp(), dir = NetCheck.DirectIp(), dns = NetCheck.DnsEgress(true);
                    if (tun == null) protectText = "Проверка не удалась: нет ответа через туннель";
                    else if (dir == null) protectText = "Выход через туннель: " + tun + " (прямой адрес не получен)";
                    else if (tun == dir) protectText = "Не защищено: адрес " + tun + " совпадает с прямым";
                    else if (dns != null && dns == dir) protectText = "Утечка DNS: запросы идут с адреса " + dns;
                    else protectText = "Защищено: выход " + tun + " вместо " + dir;
                }
                finally { protectBusy = false; }
            });
        }

        /// <summary>Writes the config the core would start with to its file and prints it.</summary>
        public void DumpCfg()
        {
            string j = BuildConfig();
            File.WriteAllText(Core.CfgPath, j);
            Console.WriteLine(j);
        }

        static string Q(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        static string Arr(IEnumerable<string> items)
        {
            List<string> q = new List<string>();
            foreach (string s in items) q.Add(Q(s));
            return "[" + string.Join(",", q.ToArray()) + "]";
        }

        /// <summary>
        /// The core config: a mixed proxy inbound on 127.0.0.1:10889, the API on 127.0.0.1:9090, the
        /// chosen server as the "vpn" outbound (blocked while none is chosen) and a direct one. The
        /// rules send the Russian sites direct, each service by its mode and, in the apps mode, the
        /// ticked programs through the VPN with everything else direct.
        /// </summary>
        public string BuildConfig()
        {
            StringBuilder j = new StringBuilder();
            j.Append("{\n  \"log\": {\"level\": \"warn\"},\n");
            j.Append("  \"inbounds\": [{\"type\": \"mixed\", \"tag\": \"in\", \"listen\": \"127.0.0.1\", \"listen_port\": 10889, \"set_system_proxy\": true}],\n");
            j.Append("  \"outbounds\": [\n    ").Append(Outbound(curNode)).Append(",\n    {\"type\": \"direct\", \"tag\": \"direct\"}\n  ],\n");
            j.Append("  \"route\": {\n    \"rules\": [\n");
            j.Append("      {\"domain_suffix\": [").Append(RuDirect.Json()).Append("], \"outbound\": \"direct\"}");
            foreach (Svc s in Services.All)
                j.Append(",\n      {\"domain_suffix\": ").Append(Arr(s.Domains)).Append(", \"outbound\": ").Append(Q(Services.Mode(cfg, s.Key))).Append("}");
            bool byApps = RouteMode == "apps";
            List<string> ticked = new List<string>();
            foreach (AppItem a in apps) if (a.On) ticked.Add(a.Path);
            if (byApps && ticked.Count > 0)
                j.Append(",\n      {\"process_path\": ").Append(Arr(ticked)).Append(", \"outbound\": \"vpn\"}");
            j.Append("\n    ],\n    \"final\": ").Append(byApps ? "\"direct\"" : "\"vpn\"").Append("\n  },\n");
            j.Append("  \"experimental\": {\"clash_api\": {\"external_controller\": \"127.0.0.1:9090\"}}\n}\n");
            return j.ToString();
        }

        static string Outbound(Node n)
        {
            if (n == null) return "{\"type\": \"block\", \"tag\": \"vpn\"}";
            StringBuilder o = new StringBuilder();
            o.Append("{\"type\": \"vless\", \"tag\": \"vpn\", \"server\": ").Append(Q(n.Host))
             .Append(", \"server_port\": ").Append(n.Port).Append(", \"uuid\": ").Append(Q(n.Id));
            if (n.P("flow").Length > 0) o.Append(", \"flow\": ").Append(Q(n.P("flow")));
            string sec = n.P("security");
            if (sec == "tls" || sec == "reality")
            {
                o.Append(", \"tls\": {\"enabled\": true, \"server_name\": ").Append(Q(n.P("sni").Length > 0 ? n.P("sni") : n.Host));
                if (n.P("fp").Length > 0) o.Append(", \"utls\": {\"enabled\": true, \"fingerprint\": ").Append(Q(n.P("fp"))).Append("}");
                if (sec == "reality") o.Append(", \"reality\": {\"enabled\": true, \"public_key\": ").Append(Q(n.P("pbk"))).Append(", \"short_id\": ").Append(Q(n.P("sid"))).Append("}");
                o.Append("}");
            }
            string type = n.P("type");
            if (type == "ws")
                o.Append(", \"transport\": {\"type\": \"ws\", \"path\": ").Append(Q(n.P("path").Length > 0 ? n.P("path") : "/"))
                 .Append(n.P("host").Length > 0 ? ", \"headers\": {\"Host\": " + Q(n.P("host")) + "}" : "").Append("}");
            else if (type == "grpc")
                o.Append(", \"transport\": {\"type\": \"grpc\", \"service_name\": ").Append(Q(n.P("serviceName"))).Append("}");
            return o.Append("}").ToString();
        }
    }
}
