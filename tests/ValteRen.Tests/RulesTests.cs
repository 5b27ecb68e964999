/*
 * Tests the rules the program depends on. Subscription lines become outbound JSON, bad lines are
 * skipped, and a missing server blocks the tunnel. Service defaults decide routing, and
 * autoconnect connects at start. Each test builds a form from settings lines and checks nodes,
 * ProtocolText, hintText or BuildConfig output.
 */
using System;
using System.Linq;
using System.Text;
using NorviZa;
using Xunit;

namespace ValteRen.Tests
{
    /// <summary>The rules the jobs rest on: subscription links, the core config, defaults at start.</summary>
    public class RulesTests : FormTest
    {
        [Fact]
        public void Subscription_links_become_the_core_outbound_with_their_options_and_bad_lines_are_skipped()
        {
            // Of the four lines, the vmess link and the VLESS link without a port are dropped, and
            // the two complete VLESS links remain.
            string text = string.Join("\n",
                "vmess://eyJhZGQiOiJ4In0=",
                "vless://id-0@no-port.example#Broken",
                "vless://id-1@r.example:443?type=grpc&serviceName=gs&security=reality&sni=sni.example&fp=chrome&pbk=PK&sid=ab&flow=xtls-rprx-vision#Reality%20one",
                "vless://id-2@w.example:8443/?type=ws&security=tls&host=cdn.example");
            // URL-safe base64 without padding, as subscriptions often come.
            string sub = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            MainForm f = Form("sub=" + sub, "node=w.example:8443");
            // The "%20" in the fragment becomes a space. A link with no fragment is labelled
            // host:port, and that label is what node= selects.
            Assert.Equal(new[] { "Reality one", "w.example:8443" }, f.nodes.Select(n => n.Label));
            Assert.Equal("VLESS WS TLS", f.ProtocolText());
            // Without sni, server_name falls back to the host. The ws path comes from the link's
            // "/" path and the Host header from its host parameter.
            Assert.Contains("{\"type\": \"vless\", \"tag\": \"vpn\", \"server\": \"w.example\", \"server_port\": 8443, \"uuid\": \"id-2\", \"tls\": {\"enabled\": true, \"server_name\": \"w.example\"}, \"transport\": {\"type\": \"ws\", \"path\": \"/\", \"headers\": {\"Host\": \"cdn.example\"}}}", f.BuildConfig());
            f.PickNode(f.nodes[0]);
            Assert.Equal("VLESS GRPC Reality", f.ProtocolText());
            // Reality adds flow, the sni as server_name, the uTLS fingerprint, the public key and
            // short id, and the gRPC service name.
            Assert.Contains("\"uuid\": \"id-1\", \"flow\": \"xtls-rprx-vision\", \"tls\": {\"enabled\": true, \"server_name\": \"sni.example\", \"utls\": {\"enabled\": true, \"fingerprint\": \"chrome\"}, \"reality\": {\"enabled\": true, \"public_key\": \"PK\", \"short_id\": \"ab\"}}, \"transport\": {\"type\": \"grpc\", \"service_name\": \"gs\"}}", f.BuildConfig());
        }

        [Fact]
        public void Without_a_server_the_orb_stays_off_and_the_tunnel_outbound_blocks()
        {
            // A subscription that does not decode gives no nodes, so the orb does not start the
            // core.
            MainForm f = Form("sub=not base64 at all!");
            Assert.Empty(f.nodes);
            Click(Page<OverviewPage>(f), "OrbCenter");
            Until(() => !f.busy);
            Assert.False(Core.Running);
            Assert.Equal("Сервер не выбран — добавь подписку в настройках", f.hintText);
            // Without a server the vpn outbound becomes a block outbound, so traffic sent to it is
            // dropped.
            Assert.Contains("{\"type\": \"block\", \"tag\": \"vpn\"}", f.BuildConfig());
        }

        [Fact]
        public void Services_default_to_the_vpn_except_vk_and_an_empty_choice_counts_as_unset()
        {
            // The empty svc.tg value counts as unset, so Telegram keeps its vpn default, and Steam
            // is set to direct explicitly.
            MainForm f = Form("svc.tg=", "svc.steam=direct");
            string cfg = f.BuildConfig();
            Assert.Contains("\"telesco.pe\"], \"outbound\": \"vpn\"", cfg);
            Assert.Contains("\"vkvideo.ru\"], \"outbound\": \"direct\"", cfg);
            Assert.Contains("\"steamcontent.com\"], \"outbound\": \"direct\"", cfg);
            // gosuslugi.ru appears in the config even though none of the given settings names it.
            Assert.Contains("\"gosuslugi.ru\"", cfg);
        }

        [Fact]
        public void Autoconnect_connects_once_the_window_is_shown()
        {
            // No click is made; the core must come up just from showing the form with
            // autoconnect=1.
            MainForm f = Form("sub=" + Link("Local", 4443), "autoconnect=1", "notes=0");
            Until(() => Core.Running && !f.busy);
            Assert.Equal("Local", f.ServerShort());
        }
    }
}
