using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Rocket
{
    internal static class NetworkDiagnostics
    {
        const string Happ = "Happ"; const string Vpn = "VPN";
        [DllImport("iphlpapi.dll", ExactSpelling = true)] static extern uint GetBestInterfaceEx([In] byte[] destination, out uint index);
        internal static async Task<string> FindVpnConflict() {
            Dictionary<uint, string> vpnByIpv4Index = new Dictionary<uint, string>(), vpnByIpv6Index = new Dictionary<uint, string>();
            try { foreach (var a in NetworkInterface.GetAllNetworkInterfaces().Where(i => i.OperationalStatus == OperationalStatus.Up)) { var n = VpnName(a.Name + " " + a.Description, a.NetworkInterfaceType); if (n == null) continue; var p = a.GetIPProperties(); var v4 = a.Supports(NetworkInterfaceComponent.IPv4) ? p.GetIPv4Properties() : null; var v6 = a.Supports(NetworkInterfaceComponent.IPv6) ? p.GetIPv6Properties() : null; if (v4 != null) vpnByIpv4Index[(uint)v4.Index] = n; if (v6 != null) vpnByIpv6Index[(uint)v6.Index] = n; } }
            catch (NetworkInformationException) { return null; }
            if (vpnByIpv4Index.Count == 0 && vpnByIpv6Index.Count == 0) return null;
            // DNS gets 2.5 s; a slower lookup yields null instead of holding up the check.
            var lookup = ResolveYouTube(); if (await Task.WhenAny(lookup, Task.Delay(2500)) != lookup) return null;
            // An address whose best-interface lookup fails adds nothing. A successful lookup adds
            // the VPN name, or null for a non-VPN interface.
            var routes = new List<string>(); foreach (var address in await lookup) { var raw = SerializeAddress(address); uint i; string n; if (raw != null && GetBestInterfaceEx(raw, out i) == 0) routes.Add((address.AddressFamily == AddressFamily.InterNetwork ? vpnByIpv4Index : vpnByIpv6Index).TryGetValue(i, out n) ? n : null); }
            return DescribeRoutes(routes);
        }
        static async Task<IPAddress[]> ResolveYouTube() { try { return await Dns.GetHostAddressesAsync("www.youtube.com"); } catch (SocketException) { return new IPAddress[0]; } }
        /// <summary>
        /// Builds the raw socket address the native call expects. IPv4 is 16 bytes with first byte
        /// 2 and the address at offset 4. IPv6 is 28 bytes with first byte 23, the address at 8 and
        /// the scope id at 24. Port and flow info stay zero, and loopback, unspecified or other
        /// families give null.
        /// </summary>
        internal static byte[] SerializeAddress(IPAddress address) {
            if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) return null;
            if (address.AddressFamily == AddressFamily.InterNetwork) { var raw = new byte[16]; raw[0] = 2; Buffer.BlockCopy(address.GetAddressBytes(), 0, raw, 4, 4); return raw; }
            if (address.AddressFamily == AddressFamily.InterNetworkV6) { var raw = new byte[28]; raw[0] = 23; Buffer.BlockCopy(address.GetAddressBytes(), 0, raw, 8, 16); Buffer.BlockCopy(BitConverter.GetBytes((uint)address.ScopeId), 0, raw, 24, 4); return raw; }
            return null;
        }
        /// <summary>
        /// A whole-word "happ" match wins over the other names. A Tunnel-type adapter counts as VPN
        /// unless its text matches teredo, isatap, 6to4 or ip-https.
        /// </summary>
        internal static string VpnName(string description, NetworkInterfaceType type) { if (Regex.IsMatch(description, @"\bhapp\b", RegexOptions.IgnoreCase)) return Happ; if (Regex.IsMatch(description, @"\b(wintun|wireguard|openvpn|amnezia\w*|tailscale|zerotier\w*|tap-windows|warp)\b", RegexOptions.IgnoreCase)) return Vpn; return type == NetworkInterfaceType.Tunnel && !Regex.IsMatch(description, @"teredo|isatap|6to4|ip-https", RegexOptions.IgnoreCase) ? Vpn : null; }
        /// <summary>
        /// Any null route makes the whole result null. Happ outranks a generic VPN: [VPN, Happ]
        /// gives the Happ message, [VPN, null] gives null, and an empty list gives null.
        /// </summary>
        internal static string DescribeRoutes(IEnumerable<string> routes) { string name = null; foreach (var route in routes) { if (route == null) return null; if (name == null || route == Happ) name = route; } return name == Happ ? "Маршрут к YouTube проходит через Happ. Отключите Happ и повторите." : name != null ? "Маршрут к YouTube проходит через VPN. Отключите VPN и повторите." : null; }
    }
}
