/*
 * Network facts for a share test are gathered here: a share path is reduced to a UNC path and
 * split into server and share, the server is resolved, then ICMP echoes and TCP connects to port
 * 445 measure latency, and the local address those connects used leads to the network adapter, its
 * Wi-Fi link and the SMB session. Numbers go into the RunResult through its indexer and
 * descriptive strings into its Context, and each step also logs. Resolve supplies the address for
 * Ping and TcpConnect, and TcpConnect returns the local address Adapter needs. Failures of the
 * descriptive probes are logged at debug level and swallowed, while cancellation is thrown after
 * the ping and connect loops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
namespace MilaNex.Core {
    /// <summary>Path to host, server and share; network and connection facts for the report.</summary>
    public static class NetProbe {
        /// <summary>Host path as \\server\share; mapped drives are resolved to their UNC target.</summary>
        public static string ToUnc(string path) {
            if (string.IsNullOrWhiteSpace(path)) return null;
            path = path.Trim();
            // An existing UNC path comes back unchanged apart from trailing backslashes, so
            // "\\srv\share\" becomes "\\srv\share".
            if (path.StartsWith("\\\\")) return path.TrimEnd('\\');
            // A drive-letter path is rebuilt on its mapped target: with Z: mapped to \\srv\share,
            // "Z:\data\" gives "\\srv\share\data"; a local drive or a relative path gives null.
            if (path.Length >= 2 && path[1] == ':') {
                string root = Native.MappedDriveTarget(path.Substring(0, 2));
                if (root == null) return null;
                return (root.TrimEnd('\\') + path.Substring(2)).TrimEnd('\\');
            }
            return null;
        }
        public static string ServerOf(string unc) {
            if (unc == null || !unc.StartsWith("\\\\")) return null;
            string host = unc.Substring(2).Split('\\')[0];
            // at > 0 keeps a host that begins with '@' whole; "host@8080" gives "host".
            int at = host.IndexOf('@'); // WebDAV UNC carries port\path behind a @
            return at > 0 ? host.Substring(0, at) : host;
        }
        public static string ShareOf(string unc) {
            if (unc == null || !unc.StartsWith("\\\\")) return null;
            var parts = unc.Substring(2).Split('\\');
            // "\\srv\share\dir" gives "share"; "\\srv" has only one part and gives null.
            return parts.Length > 1 ? parts[1] : null;
        }
        /// <summary>Network drive letters with their UNC targets.</summary>
        public static List<Tuple<string, string>> MappedDrives() {
            var list = new List<Tuple<string, string>>();
            foreach (var d in DriveInfo.GetDrives()) {
                // The try covers one drive, so a drive that throws while being queried does not
                // end the listing.
                try {
                    if (d.DriveType != DriveType.Network) continue;
                    string letter = d.Name.Substring(0, 2);
                    // Entries look like "Z:\" paired with the UNC target, or with an empty string
                    // when the target cannot be read.
                    list.Add(Tuple.Create(letter + "\\", Native.MappedDriveTarget(letter) ?? ""));
                } catch { }
            }
            return list;
        }
        /// <summary>Resolves the server, preferring IPv4, and records the lookup time.</summary>
        public static IPAddress Resolve(string server, RunResult r) {
            var sw = Stopwatch.StartNew();
            IPAddress[] addrs;
            // A literal address skips DNS, so dns_ms is then close to zero.
            if (IPAddress.TryParse(server, out var literal)) addrs = new[] { literal };
            else addrs = Dns.GetHostAddresses(server);
            r.Context["dns_ms"] = sw.Elapsed.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture);
            // With no IPv4 address the first address of any family is taken; an empty list throws
            // below.
            var ip = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs.FirstOrDefault();
            if (ip == null) throw new IOException("cannot resolve " + server);
            Log.I("net", "server " + server + " -> " + string.Join(", ", addrs.Select(a => a.ToString()))
                + " (" + r.Context["dns_ms"] + " ms)");
            return ip;
        }
        public static void Ping(IPAddress ip, int count, RunResult r, Action<double> progress, CancellationToken ct) {
            var ms = new List<double>();
            int lost = 0;
            var payload = new byte[32];
            using (var p = new Ping()) {
                // Cancellation ends the loop early; the Ping is disposed before
                // ThrowIfCancellationRequested below raises it.
                for (int i = 0; i < count && !ct.IsCancellationRequested; i++) {
                    try {
                        var sw = Stopwatch.StartNew();
                        var reply = p.Send(ip, 1000, payload);
                        double t = sw.Elapsed.TotalMilliseconds;
                        // Time is measured around Send rather than taken from the reply, so it
                        // includes local overhead; timeouts and other non-success statuses count
                        // as lost.
                        if (reply.Status == IPStatus.Success) ms.Add(t); else { lost++; Log.D("net", "ping " + (i + 1) + ": " + reply.Status); }
                    } catch (PingException e) { lost++; Log.D("net", "ping " + (i + 1) + ": " + e.Message); }
                    // Progress is the fraction of echoes done, 3 of 10 giving 0.3, reported
                    // whether or not the echo succeeded.
                    if (progress != null) progress((i + 1) / (double)count);
                    // The 100 ms pause falls only between echoes, not after the last one.
                    if (i < count - 1) Thread.Sleep(100);
                }
            }
            ct.ThrowIfCancellationRequested();
            // With no successful reply nothing numeric is written, so the ping values are absent
            // from the result rather than zero.
            if (ms.Count == 0) { r.Notes.Add("ping: no replies (ICMP may be blocked by the server's firewall)");
                Log.W("net", "ping: no replies from " + ip + " - ICMP may be blocked; latency comes from TCP and SMB instead"); return; }
            r["ping_avg_ms"] = ms.Average();
            r["ping_min_ms"] = ms.Min();
            r["ping_max_ms"] = ms.Max();
            // Jitter is the mean absolute difference of consecutive replies: 10, 12 and 11 ms give
            // differences 2 and 1, so 1.5 ms.
            r["ping_jitter_ms"] = ms.Count > 1 ? ms.Zip(ms.Skip(1), (a, b) => Math.Abs(a - b)).Average() : 0;
            // Loss is counted against all echoes sent: 8 replies and 2 lost give 20%.
            r["ping_loss_pct"] = 100.0 * lost / Math.Max(1, ms.Count + lost);
            Log.I("net", string.Format(CultureInfo.InvariantCulture, "ping {0}: avg {1:0.00} ms, min {2:0.00}, max {3:0.00}, jitter {4:0.00}, loss {5:0}%",
                ip, r["ping_avg_ms"], r["ping_min_ms"], r["ping_max_ms"], r["ping_jitter_ms"], r["ping_loss_pct"]));
        }
        /// <summary>Median TCP connect time to port 445; returns the local address used.</summary>
        public static IPAddress TcpConnect(IPAddress ip, int count, RunResult r, CancellationToken ct) {
            var ms = new List<double>();
            IPAddress local = null;
            for (int i = 0; i < count && !ct.IsCancellationRequested; i++) {
                // Each attempt opens a fresh socket in the server's address family, so every
                // sample includes a full handshake.
                using (var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp)) {
                    var sw = Stopwatch.StartNew();
                    var ar = s.BeginConnect(ip, 445, null, null);
                    // A connect not finished within 3 seconds, or one that fails, is skipped and
                    // not counted; the using block still closes the socket.
                    if (!ar.AsyncWaitHandle.WaitOne(3000)) { Log.D("net", "tcp 445: timeout"); continue; }
                    try { s.EndConnect(ar); } catch (SocketException e) { Log.D("net", "tcp 445: " + e.SocketErrorCode); continue; }
                    ms.Add(sw.Elapsed.TotalMilliseconds);
                    // The local end point of a successful connect is the address the system routed
                    // through; the last success wins.
                    local = ((IPEndPoint)s.LocalEndPoint).Address;
                    try { s.Shutdown(SocketShutdown.Both); } catch { }
                }
            }
            ct.ThrowIfCancellationRequested();
            if (ms.Count > 0) {
                ms.Sort();
                // The median is taken by index after sorting; with an even count the upper middle
                // is used, so 1, 2, 3 and 4 ms give 3 ms.
                r["tcp_ms"] = ms[ms.Count / 2];
                Log.I("net", string.Format(CultureInfo.InvariantCulture, "tcp 445 connect: median {0:0.00} ms of {1}", r["tcp_ms"], ms.Count));
            } else Log.W("net", "tcp 445: no connection (the share may use another transport, e.g. QUIC or WebDAV)");
            // null when no connect succeeded, which leads Adapter to record nothing.
            return local;
        }
        public static void Adapter(IPAddress local, RunResult r) {
            try {
                NetworkInterface nic = null;
                if (local != null)
                    nic = NetworkInterface.GetAllNetworkInterfaces()
                        .FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(local)));
                if (nic == null) return;
                r.Context["adapter"] = nic.Description;
                // Only Wi-Fi, the two Ethernet kinds and PPP get short names; other interface
                // types use their enum name in lower case.
                string type = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "wifi"
                    : (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                        || nic.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet) ? "ethernet"
                    : nic.NetworkInterfaceType == NetworkInterfaceType.Ppp ? "vpn"
                    : nic.NetworkInterfaceType.ToString().ToLowerInvariant();
                // A match of any listed word in the description or name overrides the type with
                // "vpn", whatever interface type the driver reports.
                string sig = (nic.Description + " " + nic.Name).ToLowerInvariant();
                if (new[] { "vpn", "wireguard", "tap-", "fortinet", "openvpn", "anyconnect", "globalprotect", "zerotier", "tailscale", "wintun" }.Any(sig.Contains))
                    type = "vpn";
                r.Context["adapter_type"] = type;
                // Speed is in bits per second; integer division gives whole Mbit/s, 1000000000
                // becoming 1000.
                if (nic.Speed > 0) r.Context["link_mbps"] = (nic.Speed / 1000000).ToString(CultureInfo.InvariantCulture);
                r.Context["local_ip"] = local.ToString();
                if (type == "wifi") WiFi(nic.Name, r);
                Log.I("net", "adapter: " + nic.Description + " (" + type + ", " + r.Ctx("link_mbps") + " Mbit/s, local " + local
                    + ")" + (type == "wifi" ? ", Wi-Fi " + r.Ctx("wifi_ssid") + " " + r.Ctx("wifi_signal") + "%" : ""));
            } catch (Exception e) { Log.D("net", "adapter info: " + e.Message); }
        }
        static void WiFi(string adapterName, RunResult r) {
            // netsh output is parsed as "key : value" lines; no output leaves the Wi-Fi fields
            // unset.
            string output = RunHidden("netsh.exe", "wlan show interfaces", 5000);
            if (string.IsNullOrEmpty(output)) return;
            bool ours = false;
            string nameKey = null;
            foreach (var raw in output.Split('\n')) {
                // Trim also removes the carriage return left by splitting on '\n'.
                var line = raw.Trim();
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                // Only the first colon splits, so values that themselves contain colons stay
                // whole.
                string key = line.Substring(0, colon).Trim(), val = line.Substring(colon + 1).Trim();
                // netsh prints one block per interface, and the block starting with this adapter's
                // name switches collection on. The next block starts with the same key, which ends
                // it.
                if (val == adapterName) { ours = true; nameKey = key; }
                else if (key == nameKey) break;
                if (!ours) continue;
                // The key must be exactly SSID, so the BSSID line does not overwrite it.
                if (key.Equals("SSID", StringComparison.OrdinalIgnoreCase)) r.Context["wifi_ssid"] = val;
                else if (val.EndsWith("%") && int.TryParse(val.TrimEnd('%').Trim(), out int sig)
                         && !r.Context.ContainsKey("wifi_signal")) r.Context["wifi_signal"] = sig.ToString(CultureInfo.InvariantCulture);
                else if (key.IndexOf("Radio", StringComparison.OrdinalIgnoreCase) >= 0)
                    r.Context["wifi_radio"] = val;
            }
        }
        /// <summary>SMB dialect, signing and encryption of the current session.</summary>
        public static void SmbInfo(string server, string share, IPAddress ip, RunResult r) {
            try {
                using (var s = new ManagementObjectSearcher(
                    new ManagementScope(@"root\Microsoft\Windows\SMB"), new ObjectQuery("SELECT * FROM MSFT_SmbConnection"))) {
                    foreach (ManagementObject m in s.Get()) {
                        string srv = Convert.ToString(m["ServerName"]), shr = Convert.ToString(m["ShareName"]);
                        // Server names match exactly, by the resolved IP text, or when one is the
                        // other's short form, so "srv" and "srv.corp.local" match in either
                        // direction.
                        bool match = srv.Equals(server, StringComparison.OrdinalIgnoreCase)
                                  || (ip != null && srv == ip.ToString())
                                  || srv.StartsWith(server + ".", StringComparison.OrdinalIgnoreCase)
                                  || server.StartsWith(srv + ".", StringComparison.OrdinalIgnoreCase);
                        // A null share accepts any share on a matching server.
                        if (share != null && !shr.Equals(share, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!match) continue;
                        r.Context["smb_dialect"] = Convert.ToString(m["Dialect"]);
                        foreach (var prop in new[] { "Signed", "Encrypted" })
                            try { r.Context["smb_" + prop.ToLowerInvariant()] = Convert.ToBoolean(m[prop]) ? "1" : "0"; } catch { }
                        Log.I("smb", "connection: dialect " + r.Ctx("smb_dialect") + ", signed " + r.Ctx("smb_signed")
                            + ", encrypted " + r.Ctx("smb_encrypted"));
                        // The first matching connection wins.
                        return;
                    }
                }
                Log.D("smb", "no MSFT_SmbConnection for " + server + "\\" + share);
            } catch (Exception e) { Log.D("smb", "connection info: " + e.Message); }
        }
        public static double? FreeGb(string path) {
            // A trailing backslash is added because GetDiskFreeSpaceEx expects a directory; the
            // free count used is the bytes available to the caller.
            if (Native.GetDiskFreeSpaceEx(path.EndsWith("\\") ? path : path + "\\", out ulong free, out _, out _))
                return free / (1024.0 * 1024 * 1024);
            return null;
        }
        /// <summary>Runs a console tool without a window and returns its output.</summary>
        public static string RunHidden(string exe, string args, int timeoutMs) {
            try {
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage) };
                using (var proc = Process.Start(psi)) {
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit(timeoutMs);
                    return output;
                }
            } catch (Exception e) { Log.D("net", exe + ": " + e.Message); return null; }
        }
    }
}
