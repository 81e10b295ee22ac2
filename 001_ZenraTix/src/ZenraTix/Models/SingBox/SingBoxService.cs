/*
 * Builds per-chat sing-box configuration files that expose a local HTTP proxy on loopback and send
 * all traffic through a remote HTTP or SOCKS5 proxy. It also locates the bundled sing-box
 * executable and removes leftover processes and configs. GetAvailablePort returns a free loopback
 * port that can serve as CreateConfig's localPort. CreateConfig resolves the remote host to an IP
 * once, caches it for the life of the process, and returns the path of the written file.
 * CleanAllSingBox kills every process named sing-box and deletes every generated config.
 */
namespace ZenraTix.Models.SingBox;

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text.Json;
using System.Text;

public static class SingBoxService
{
    /// <summary>
    /// Maps host names to resolved IPs. Entries are never removed, so a changed DNS record is used
    /// only after a restart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> DnsCachePool = new();
    private const string ProxyTag = "proxy-out";

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port; the listener is stopped at once and only the
    /// number is returned.
    /// </summary>
    public static int GetAvailablePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        
        return port;
    }

    public static string CreateConfig(string chatId, string proxyType, string remoteHost, string remotePort, string user, string pass, int localPort)
    {
        var host = (remoteHost ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ArgumentException("Proxy host is required.", nameof(remoteHost));
        }
        // A missing or non-numeric port becomes 443. For example, " 8080" trims to 8080, while ""
        // or null gives 443.
        if (!int.TryParse(remotePort?.Trim(), out var p))
        {
            p = 443; // fallback
        }

        // Any type containing "socks", such as "SOCKS5" or "socks4", yields a socks outbound;
        // anything else, null included, is treated as http.
        bool isSocks = (proxyType ?? string.Empty).Trim().ToLowerInvariant().Contains("socks");
        string type = isSocks ? "socks" : "http";

        // The server field gets an IP when resolution succeeds, otherwise the original host name.
        var remoteIp = ResolveRemoteHost(host);

        var proxyOutbound = new Dictionary<string, object>
        {
            ["type"] = type,
            ["tag"] = ProxyTag,
            ["server"] = remoteIp,
            ["server_port"] = p,
            ["tcp_fast_open"] = true
        };

        // Credentials are written when either one is set; a missing half becomes an empty string.
        if (!string.IsNullOrWhiteSpace(user) || !string.IsNullOrWhiteSpace(pass))
        {
            proxyOutbound["username"] = user ?? string.Empty;
            proxyOutbound["password"] = pass ?? string.Empty;
        }

        if (isSocks)
        {
            // Explicitly use SOCKS5 (v5)
            proxyOutbound["version"] = "5";
            // Keep only the TCP path through the SOCKS proxy.
            proxyOutbound["network"] = "tcp";
            // Carry UDP traffic over the TCP connection.
            proxyOutbound["udp_over_tcp"] = true;
        }
        else
        {
            // With the server given as an IP, this header still carries the original host name.
            proxyOutbound["headers"] = new Dictionary<string, string[]>
            {
                ["Host"] = new[] { host }
            };
        }


        var root = new Dictionary<string, object>
        {
            ["dns"] = new Dictionary<string, object>
            {
                ["servers"] = new object[]
                {
                    new Dictionary<string, object>
                    {
                        // Default DNS server, reached through the proxy outbound by way of the
                        // detour.
                        ["tag"] = "remote_dns",
                        ["type"] = "udp",
                        ["server"] = "1.1.1.1",
                        ["server_port"] = 53,
                        ["detour"] = ProxyTag
                    },
                    new Dictionary<string, object>
                    {
                        ["tag"] = "local_dns",
                        ["type"] = "tcp",
                        ["server"] = "223.5.5.5",
                        ["server_port"] = 53
                    }
                },
                ["cache_capacity"] = 1024,
                ["rules"] = new object[]
                {
                    new Dictionary<string, object>
                    {
                        ["domain"] = new[] { host },
                        // Resolve the proxy host outside the tunnel; otherwise sing-box reports
                        // a DNS loop while trying to connect to the proxy itself.
                        ["server"] = "local_dns"
                    }
                },
                ["final"] = "remote_dns",
                ["strategy"] = "prefer_ipv4"
            },
            ["inbounds"] = new object[]
            {
                new Dictionary<string, object>
                {
                    // The local inbound listens only on loopback at localPort, with traffic
                    // sniffing turned off.
                    ["type"] = "http",
                    ["listen"] = "127.0.0.1",
                    ["listen_port"] = localPort,
                    ["sniff"] = false
                }
            },
            ["outbounds"] = new object[]
            {
                proxyOutbound,
                new Dictionary<string, object>
                {
                    ["type"] = "direct",
                    ["tag"] = "direct"
                }
            },
            ["route"] = new Dictionary<string, object>
            {
                ["default_domain_resolver"] = "remote_dns",
                ["final"] = ProxyTag
            }
        };

        // Saved as indented UTF-8 without a BOM, overwriting any earlier config for the same chat.
        string json = JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true });
        
        string configPath = GetConfigFilePath(chatId);
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        File.WriteAllText(configPath, json, new UTF8Encoding(false));
        
        return configPath;
    }

    /// <summary>
    /// A chat id of "a/b" gives config_a_b.json under the app root's SingBox/Config folder; a blank
    /// id gives config_default.json.
    /// </summary>
    public static string GetConfigFilePath(string chatId)
    {
        string configDir = Path.Combine(QiUtil.getAppRootPath(), "SingBox", "Config");
        return Path.Combine(configDir, $"config_{MakeSafeFileName(chatId)}.json");
    }

    public static string GetSingBoxPath()
    {
        // Maps the process architecture to a folder name; any other architecture picks amd64 or
        // i386 from the OS bitness.
        string arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64 => "amd64",
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            System.Runtime.InteropServices.Architecture.X86 => "i386",
            _ => Environment.Is64BitOperatingSystem ? "amd64" : "i386"
        };

        // Only the arm64 branch checks whether the file exists, so the returned path may point to
        // a missing file.
        string path = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "TrFiles", "sing-box", arch, "sing-box.exe"
        );
        
        // ARM64 fallback to x64 emulation if native is missing
        if (!File.Exists(path) && arch == "arm64")
        {
            string fallback = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "TrFiles", "sing-box", "amd64", "sing-box.exe"
            );
            // The amd64 copy is used only if it exists; otherwise the missing arm64 path is still
            // returned.
            if (File.Exists(fallback))
                return fallback;
        }
        
        return path;
    }

    public static void CleanAllSingBox()
    {
        try
        {
            // Matches by name, so every process named sing-box is stopped, whichever program
            // started it.
            var procs = Process.GetProcessesByName("sing-box");
            foreach (var p in procs)
            {
                try 
                {
                    if (!p.HasExited)
                    {
                        // Kills the whole process tree; an error on one process is swallowed, so
                        // the rest still get cleaned.
                        p.Kill(entireProcessTree: true);
                        p.WaitForExit(2000); // Wait up to 2s for it to exit
                    }
                    p.Dispose(); 
                } 
                catch (Exception) 
                { 
                    // Keep cleaning the other processes
                }
            }

            string configDir = Path.Combine(QiUtil.getAppRootPath(), "SingBox", "Config");
            if (Directory.Exists(configDir))
            {
                // Deletes only names matching config_*.json, the pattern GetConfigFilePath
                // produces; files that fail to delete are skipped.
                foreach (var file in Directory.GetFiles(configDir, "config_*.json"))
                {
                    try { File.Delete(file); } catch { }
                }
            }
        } 
        catch (Exception ex) 
        {
            QiLog.error(ex, "Clean all sing-box failed");
        }
    }

    /// <summary>
    /// Literal IPs come back unchanged. A name is looked up once, preferring the first IPv4 address
    /// and otherwise the first address of any family.
    /// </summary>
    private static string ResolveRemoteHost(string remoteHost)
    {
        if (IPAddress.TryParse(remoteHost, out _))
            return remoteHost;

        if (DnsCachePool.TryGetValue(remoteHost, out var cachedIp))
            return cachedIp;

        try
        {
            var addresses = Dns.GetHostAddresses(remoteHost);
            if (addresses.Length > 0)
            {
                // Prefer IPv4 if available
                string ip = addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? addresses[0].ToString();
                DnsCachePool.TryAdd(remoteHost, ip);
                return ip;
            }
        }
        catch { QiLog.warn("[SingBox] DNS pre-resolve failed for " + remoteHost); }

        // After a failed lookup or an empty result the name is returned as given and nothing is
        // cached, so the next call tries again.
        return remoteHost;
    }

    /// <summary>
    /// Replaces every character the platform forbids in file names with '_'; null or whitespace
    /// becomes "default".
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        var safe = string.IsNullOrWhiteSpace(value) ? "default" : value.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(c, '_');
        }

        return safe;
    }
}
