namespace DorreRel.Core.Models;

/// <summary>An IP configuration for one of the Fl5's network interfaces: either DHCP, or a fixed IP once
/// `UseStaticIp` is true.</summary>
public sealed record IpConfig(
    /// <summary>False = DHCP; true = the static `StaticIp`/`SubnetMaskSlash`/`DnsAddress`/`DefaultGateway`
    /// below are used.</summary>
    bool UseStaticIp,
    /// <summary>The Fl5's own fixed IPv4 address.</summary>
    string StaticIp = "",
    /// <summary>The subnet mask's slash prefix length (e.g. 24 = 255.255.255.0).</summary>
    int SubnetMaskSlash = 0,
    /// <summary>The DNS server IPv4 address.</summary>
    string DnsAddress = "",
    /// <summary>The subnet's default-gateway IPv4 address.</summary>
    string DefaultGateway = "");
