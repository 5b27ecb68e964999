/*
 * Holds the split-tunnel data and the small clients that talk to the local proxy core. RuDirect
 * and Services supply the domain list and per-service route choices that the rest of the client
 * reads. NetCheck fetches exit addresses either directly or through the local HTTP proxy on port
 * 10889. Live runs one background thread that streams speed samples from the local API on port
 * 9090 into static fields and history arrays, and the UI reads those fields. Conns lists or drops
 * connections through that same API.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace NorviZa
{
    // Russian sites that are meant to connect directly instead of through the tunnel.
    static class RuDirect
    {
        /// <summary>
        /// Returns only the comma-joined, double-quoted entries with no surrounding brackets, so
        /// the caller has to wrap it to get a JSON array. For the entries a.ru and b.ru it yields
        /// "a.ru","b.ru". An empty array gives an empty string, and entries are not escaped.
        /// </summary>
        public static string Json()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Domains.Length; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append("\"").Append(Domains[i]).Append("\"");
            }
            return sb.ToString();
        }

        public static readonly string[] Domains = new string[] {
            // банки и финансы
            "sberbank.ru","sberbank.com","sber.ru","tbank.ru","tinkoff.ru",
            "alfa-bank.ru","alfabank.ru","vtb.ru","gazprombank.ru","raiffeisen.ru",
            "open.ru","sovcombank.ru","pochtabank.ru","psbank.ru","rosbank.ru",
            "mkb.ru","uralsib.ru","akbars.ru","absolutbank.ru","bspb.ru","nspk.ru",
            // маркетплейсы / ритейл
            "domclick.ru","ozon.ru","ozone.ru","ozonusercontent.com",
            "wildberries.ru","wb.ru","wbbasket.ru","megamarket.ru","mvideo.ru",
            "dns-shop.ru","citilink.ru","lamoda.ru","goldapple.ru","letu.ru",
            "apteka.ru","youla.ru","detmir.ru",
            // еда / доставка
            "lenta.com","magnit.ru","pyaterochka.ru","perekrestok.ru","chizhik.ru",
            "x5.ru","samokat.ru","kuper.ru","sbermarket.ru","vkusvill.ru",
            "azbuka-vkusa.ru","sportmaster.ru","kari.ru","eldorado.ru","re-store.ru",
            // госуслуги / ведомства
            "gosuslugi.ru","mos.ru","mosreg.ru","nalog.gov.ru","nalog.ru",
            "pfr.gov.ru","sfri.ru","fssp.gov.ru","gibdd.ru","russianpost.ru",
            "pochta.ru","mvd.ru","sudrf.ru","gov.ru","kremlin.ru","government.ru",
            "duma.gov.ru","cbr.ru","rosreestr.gov.ru","rosreestr.ru","rkn.gov.ru",
            "fss.ru","rostrud.ru","fns.gov.ru",
            // операторы и сервисы
            "mts.ru","megafon.ru","beeline.ru","tele2.ru","t2.ru","yota.ru",
            "domru.ru","rostelecom.ru","rt.ru","mgts.ru","rzd.ru","aeroflot.ru",
            "s7.ru","pobeda.aero","tutu.ru","aviasales.ru","ostrovok.ru",
            "2gis.ru","2gis.com","ok.ru","ivi.ru","okko.tv","wink.ru","more.tv",
            "start.ru","kion.ru","zvuk.com","dzen.ru","kinopoisk.ru","auto.ru",
            "cian.ru","citymobil.ru",
            // Яндекс
            "yandex.ru","yandex.net","ya.ru","yastatic.net",
            // VK / Mail.ru
            "mail.ru","vk.com","vk.ru","vkvideo.ru","rutube.ru","avito.ru"
        };
    }

    // Per-service routing. Every service is "vpn" or "direct".
    // VK and music default to direct; the rest default to the VPN.
    static class Services
    {
        public static Svc[] All = new Svc[] {
            new Svc("tg", "Telegram", "мессенджер и звонки",
                new string[]{"telegram.org","t.me","telegram.me","tdesktop.com","telegram-cdn.org","telesco.pe"}),
            new Svc("yt", "YouTube", "видео и музыка",
                new string[]{"youtube.com","youtu.be","googlevideo.com","ytimg.com","ggpht.com"}),
            new Svc("discord", "Discord", "чат и голос",
                new string[]{"discord.com","discord.gg","discordapp.com","discordapp.net","discord.media"}),
            new Svc("vk", "VK", "соцсеть и видео",
                new string[]{"vk.com","vk.ru","userapi.com","vkuservideo.net","vkvideo.ru"}),
            new Svc("steam", "Steam", "магазин и игры",
                new string[]{"steampowered.com","steamcommunity.com","steamstatic.com","steamcontent.com"})
        };

        /// <summary>
        /// Looks up the config key "svc." plus the service key, for example svc.yt. A present but
        /// empty value counts as unset, so svc.yt="" still falls through to the default and returns
        /// "vpn".
        /// </summary>
        public static string Mode(Dictionary<string,string> cfg, string key)
        {
            string k = "svc." + key;
            if (cfg.ContainsKey(k) && cfg[k].Length > 0) return cfg[k];
            if (key == "vk" || key == "music") return "direct";
            return "vpn";
        }
    }

    // Network reachability checks (exit IP, DNS egress).
    static class NetCheck
    {
        /// <summary>
        /// Sends a GET request and returns the trimmed response body. Any exception, including a
        /// timeout or a non-success status, returns null, so callers can only tell success from
        /// failure. When viaProxy is false, Proxy is set to null so the request goes out directly
        /// and skips any system proxy. Otherwise it goes through the local proxy port.
        /// </summary>
        static string Get(string url, bool viaProxy, int timeoutMs)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Proxy = viaProxy ? new WebProxy("http://127.0.0.1:10889") : null;
                // The same limit applies to getting the response and to reading the body. The
                // direct check waits 5000 ms and the proxied checks wait 6000 ms.
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = "ValteRen/2.4.3";
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                    return sr.ReadToEnd().Trim();
            }
            catch (Exception) { return null; }
        }

        public static string DirectIp() { return Get("https://api.ipify.org", false, 5000); }
        // IP that the tunnel itself exits with
        public static string TunnelIp() { return Get("https://api.ipify.org", true, 6000); }
        /// <summary>
        /// Asks the public Google DNS JSON endpoint for a TXT record, either directly or through
        /// the tunnel. It returns the address-like text from the answer, or null if the request
        /// fails or nothing matches.
        /// </summary>
        public static string DnsEgress(bool viaProxy)
        {
            string json = Get("https://dns.google/resolve?name=o-o.myaddr.l.google.com&type=TXT",
                              viaProxy, 6000);
            if (json == null) return null;
            Match m = Regex.Match(json, "\"data\"\\s*:\\s*\"\\\\?\"([0-9a-fA-F:.]+)");
            return m.Success ? m.Groups[1].Value : null;
        }
    }

    // Polls the Clash-API /traffic stream: current up/down bytes/s + session
    // totals. Drives the live speed graph.
    static class Live
    {
        /// <summary>
        /// Up and Down hold the most recent sample. UpTotal and DownTotal add up every sample
        /// received, and Begin never resets them.
        /// </summary>
        public static long Up, Down, UpTotal, DownTotal;
        /// <summary>
        /// This is a sliding window of 90 samples. Index 0 holds the oldest value and the last
        /// index holds the newest.
        /// </summary>
        public static readonly long[] UpHist = new long[90];
        public static readonly long[] DownHist = new long[90];
        static volatile Thread th;
        public static volatile bool Stop;

        /// <summary>
        /// Clears Stop before starting a new background thread, so the process does not wait for it
        /// on exit. End only sets the flag, and the loop notices it after the current read returns
        /// or after the sleep; a thread from an earlier Begin ends there too, once it is no longer th.
        /// </summary>
        public static void Begin() { Stop = false; th = new Thread(Loop); th.IsBackground = true; th.Start(); }
        public static void End() { Stop = true; }

        static void Loop()
        {
            // The outer loop reconnects each time the stream ends or fails, waiting 400 ms between
            // attempts.
            while (!Stop && th == Thread.CurrentThread)
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:9090/traffic");
                    req.Proxy = null; req.Timeout = 4000; req.ReadWriteTimeout = 6000;
                    using (WebResponse resp = req.GetResponse())
                    using (Stream st = resp.GetResponseStream())
                    using (StreamReader sr = new StreamReader(st))
                    {
                        while (!Stop && th == Thread.CurrentThread)
                        {
                            string line = sr.ReadLine();
                            if (line == null) break;
                            // Lines shorter than four characters, such as blank lines, are skipped
                            // and do not shift the history.
                            if (line.Length < 4) continue;
                            // A field missing from the line counts as 0. For
                            // {"up":120,"down":4500}, Up becomes 120, Down becomes 4500, and the
                            // totals grow by the same amounts.
                            long u = 0, d = 0;
                            Match mu = Regex.Match(line, "\"up\"\\s*:\\s*(\\d+)");
                            Match md = Regex.Match(line, "\"down\"\\s*:\\s*(\\d+)");
                            if (mu.Success) long.TryParse(mu.Groups[1].Value, out u);
                            if (md.Success) long.TryParse(md.Groups[1].Value, out d);
                            Up = u; Down = d; UpTotal += u; DownTotal += d;
                            // Shifts both windows one slot to the left, dropping the oldest value,
                            // so the newest sample can go in the last slot.
                            for (int i = 0; i < UpHist.Length - 1; i++) { UpHist[i] = UpHist[i + 1]; DownHist[i] = DownHist[i + 1]; }
                            UpHist[UpHist.Length - 1] = u; DownHist[DownHist.Length - 1] = d;
                        }
                    }
                }
                catch (Exception) { Up = 0; Down = 0; }
                Thread.Sleep(400);
            }
        }
    }

    // Active connections from the local Clash-API (127.0.0.1:9090): which site
    // each connection targets and which rule it matched.
    public class Conn
    {
        /// <summary>
        /// These start as empty strings so consumers never see null text.
        /// </summary>
        public string Host = "", Rule = "", Net = "";
        public long Up, Down;
    }
    static class Conns
    {
        // Closes every active connection so new routing applies immediately.
        public static bool CloseAll()
        {
            try
            {
                // Sends DELETE to the connections endpoint. Only a 2xx status returns true, and
                // any exception returns false.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:9090/connections");
                req.Proxy = null; req.Method = "DELETE"; req.Timeout = 3000;
                using (HttpWebResponse h = (HttpWebResponse)req.GetResponse())
                    return (int)h.StatusCode >= 200 && (int)h.StatusCode < 300;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Returns an empty list, never null, when the API cannot be reached.
        /// </summary>
        public static List<Conn> Fetch()
        {
            List<Conn> list = new List<Conn>();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:9090/connections");
                req.Proxy = null; req.Timeout = 3000;
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    string json = sr.ReadToEnd();
                    // Matches connection objects whose only nested brace pair comes after the
                    // "metadata" key. A connection with any other nested object does not match and
                    // is left out.
                    foreach (Match m in Regex.Matches(json, "\\{[^{}]*\"metadata\"[^{}]*\\{[^{}]*\\}[^{}]*\\}"))
                    {
                        // Each field is searched across the whole matched text, so the first
                        // occurrence wins.
                        Match host = Regex.Match(m.Value, "\"host\"\\s*:\\s*\"([^\"]*)\"");
                        Match up = Regex.Match(m.Value, "\"upload\"\\s*:\\s*(\\d+)");
                        Match dn = Regex.Match(m.Value, "\"download\"\\s*:\\s*(\\d+)");
                        Match rule = Regex.Match(m.Value, "\"rule\"\\s*:\\s*\"([^\"]*)\"");
                        Match net = Regex.Match(m.Value, "\"network\"\\s*:\\s*\"([^\"]*)\"");
                        if (!host.Success) continue;
                        Conn c = new Conn();
                        c.Host = host.Groups[1].Value;
                        // Entries with a missing or empty host are dropped, so every returned Conn
                        // has a non-empty Host.
                        if (c.Host.Length == 0) continue;
                        if (up.Success) long.TryParse(up.Groups[1].Value, out c.Up);
                        if (dn.Success) long.TryParse(dn.Groups[1].Value, out c.Down);
                        c.Rule = rule.Success ? rule.Groups[1].Value : "";
                        c.Net = net.Success ? net.Groups[1].Value : "";
                        list.Add(c);
                    }
                }
            }
            catch (Exception) { }
            return list;
        }
    }
}
