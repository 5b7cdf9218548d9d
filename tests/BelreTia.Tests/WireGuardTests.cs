/*
 * Checks the WireGuard config text that RenderWindows produces and how WireGuardNt.LastHandshake
 * reads a packed binary buffer. The Buffer helper lays out an interface block with the peer count
 * at offset 72. Each peer block follows, with its handshake as a Windows file time at offset 120
 * and its allowed-IP count at offset 128, and then that many allowed-IP entries. The reader has to
 * step over those entries to reach the next peer. It must give no result when the buffer ends
 * early.
 */
using System.Buffers.Binary;
using BelreTia.Core;

namespace BelreTia.Tests;

public class WireGuardTests
{
    static readonly DeviceRecord Device = new("d1", "cHJpdmF0ZQ==", "10.64.0.2", "fd00::2");

    [Fact]
    public void ConfigRoutesBothHalvesThroughThePeer()
    {
        var config = WireGuardConfig.RenderWindows(Device, Responses.Location("de"), ["10.64.0.1", "fd00::1"], "192.0.2.7:51820");

        Assert.Equal("""
            [Interface]
            PrivateKey = cHJpdmF0ZQ==
            Address = 10.64.0.2/32, fd00::2/128
            DNS = 10.64.0.1, fd00::1

            [Peer]
            PublicKey = c2VydmVyLWtleQ==
            AllowedIPs = 0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1
            Endpoint = 192.0.2.7:51820
            PersistentKeepalive = 25

            """.ReplaceLineEndings("\n"), config);
        // With an empty DNS list, the DNS line is left out.
        Assert.DoesNotContain("DNS", WireGuardConfig.RenderWindows(Device, Responses.Location("de"), [], "192.0.2.7:51820"));
        Assert.Throws<InvalidOperationException>(() =>
            WireGuardConfig.RenderWindows(Device, Responses.Location("de") with { ServerPublicKey = null }, [], "x:1"));
    }

    static byte[] Buffer(params (DateTimeOffset? Handshake, int AllowedIps)[] peers)
    {
        // For peers with 2, 1 and 0 allowed IPs, the size is InterfaceSize + 3 × PeerSize + 3 ×
        // AllowedIpSize.
        var size = WireGuardNt.InterfaceSize + peers.Sum(p => WireGuardNt.PeerSize + p.AllowedIps * WireGuardNt.AllowedIpSize);
        var buf = new byte[size];
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(72), (uint)peers.Length);
        var at = WireGuardNt.InterfaceSize;
        foreach (var (handshake, allowed) in peers)
        {
            // A missing handshake is written as file time 0.
            BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(at + 120), handshake?.ToFileTime() ?? 0);
            BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(at + 128), (uint)allowed);
            // The next peer starts after this peer's allowed-IP entries. The peer size alone would
            // put it at the wrong offset.
            at += WireGuardNt.PeerSize + allowed * WireGuardNt.AllowedIpSize;
        }
        return buf;
    }

    [Fact]
    public void LastHandshakeIsTheNewestAcrossPeersPastTheirAllowedIps()
    {
        var older = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        var newer = older.AddMinutes(3);

        // The newest handshake is in the second peer, so the reader must skip the first peer's two
        // allowed-IP entries to find it.
        Assert.Equal(newer.ToUnixTimeSeconds(), WireGuardNt.LastHandshake(Buffer((older, 2), (newer, 1), (null, 0))));
        // A peer whose handshake is 0 gives null.
        Assert.Null(WireGuardNt.LastHandshake(Buffer((null, 3))));
    }

    [Fact]
    public void TruncatedBuffersGiveNoVerdict()
    {
        var whole = Buffer((DateTimeOffset.UtcNow, 2));
        // The cuts land before the peer count at offset 72, inside the first peer before its
        // handshake field, and one byte short of the last allowed-IP entry.
        Assert.Null(WireGuardNt.LastHandshake(whole.AsSpan(0, 40)));
        Assert.Null(WireGuardNt.LastHandshake(whole.AsSpan(0, WireGuardNt.InterfaceSize + 100)));
        Assert.Null(WireGuardNt.LastHandshake(whole.AsSpan(0, whole.Length - 1)));
    }
}
