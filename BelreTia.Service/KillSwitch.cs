/*
 * Builds and removes a Windows Filtering Platform rule set that lets traffic through only on
 * loopback, the tunnel adapter, the tunnel endpoint, DHCP/ICMPv6 and this service's own HTTPS and
 * DNS, and blocks the rest. Enable opens a dynamic WFP session, AddFilters writes a sublayer and
 * its filters inside one transaction, and the session handle is then kept in _engine until Disable
 * closes it. Arena holds every unmanaged string, number and array the native structs point at, and
 * frees them once the transaction has committed or aborted. The nested structs and P/Invoke
 * signatures mirror the native layouts and entry points used.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace BelreTia.Service;

/// <summary>
/// Windows Filtering Platform kill switch: every non-loopback connection attempt above the
/// transport layer is blocked, except through the tunnel adapter, to the server endpoint,
/// DHCP, ICMPv6, and this executable itself (so it can keep its HTTPS API and DNS alive).
/// No reboot needed; the session is dynamic, so a crash or kernel teardown removes the
/// rules and the block cannot outlive the process.
/// </summary>
internal sealed class KillSwitch : IDisposable
{
    /// <summary>
    /// Handle of the dynamic session that owns the active filters; zero means no rules are
    /// installed.
    /// </summary>
    private nint _engine;

    public bool Enabled => _engine != IntPtr.Zero;

    /// <summary>Replace the engine's rules atomically, so there is no window where traffic flows freely.</summary>
    public void Enable(Rules rules)
    {
        // The new session is opened and filled before the old one is touched, so a failure here
        // leaves the previous rules in force.
        var engine = OpenDynamicSession();
        try
        {
            AddFilters(engine, rules);
        }
        catch
        {
            // Closing a session whose transaction failed discards whatever it had added, so a
            // half-built rule set is never left behind.
            FwpmEngineClose0(engine);
            throw;
        }
        // Only after the new rules are committed is the old session closed; for a moment both sets
        // coexist, which blocks no more than either one alone.
        Disable();
        _engine = engine;
    }

    public void Disable()
    {
        // Idempotent: Dispose and repeated Disable calls on an already-closed switch do nothing.
        if (_engine == IntPtr.Zero)
            return;
        // Closing the dynamic session is what deletes its sublayer and filters; no filter is
        // removed one by one.
        FwpmEngineClose0(_engine);
        _engine = IntPtr.Zero;
    }

    public void Dispose() => Disable();

    static void AddFilters(nint engine, Rules r)
    {
        var mem = new Arena();

        // Everything below is added in one transaction, so other WFP clients see either no rules
        // or the full set.
        Check(FwpmTransactionBegin0(engine, 0), "FwpmTransactionBegin0");
        try
        {
            // A fresh key per call keeps a rebuilt rule set from colliding with a sublayer that a
            // not-yet-closed earlier session still holds.
            var sublayerKey = Guid.NewGuid();
            var sublayer = new FWPM_SUBLAYER0
            {
                subLayerKey = sublayerKey,
                displayData = new FWPM_DISPLAY_DATA0
                {
                    name = mem.Str("belreTia kill switch"),
                    description = mem.Str("Blocks traffic outside the belreTia tunnel"),
                },
                // Highest sublayer weight, evaluated ahead of other tools' sublayers.
                weight = 0xFFFF,
            };
            Check(FwpmSubLayerAdd0(engine, ref sublayer, IntPtr.Zero), "FwpmSubLayerAdd0");

            // The app ID blob is allocated by WFP, so it is released with FwpmFreeMemory0, not by
            // the Arena.
            Check(FwpmGetAppIdFromFileName0(r.ServiceExePath, out var svcAppId), "FwpmGetAppIdFromFileName0");
            try
            {
                // WFP passes a 64-bit condition value through a pointer, so the LUID is written
                // into arena memory and only its address goes into the condition.
                var tun = mem.U64(r.TunnelLuid);
                // Four passes: IPv4 and IPv6, each on the outbound connect layer and the inbound
                // accept layer. With an IPv4 endpoint the IPv4 connect layer gets seven filters
                // (loopback, tunnel, endpoint, DHCP, HTTPS, DNS, block) and the IPv6 connect layer
                // six (no endpoint, but DHCPv6 and ICMPv6).
                foreach (var v6 in new[] { false, true })
                {
                    var connect = v6 ? FWPM_LAYER_ALE_AUTH_CONNECT_V6 : FWPM_LAYER_ALE_AUTH_CONNECT_V4;
                    var recv = v6 ? FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6 : FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4;
                    foreach (var layer in new[] { connect, recv })
                    {
                        // Decides which side of a DHCP exchange the port condition checks, and
                        // whether the service's own outbound permits are added.
                        bool outbound = layer == connect;

                        // Loopback (127.0.0.0/8, ::1): local app/IPC, resolver and port-proxy binds.
                        Add("permit loopback", WeightPermit, FWP_ACTION_PERMIT, [
                            Cond(FWPM_CONDITION_FLAGS, FWP_MATCH_FLAGS_ALL_SET, FWP_UINT32, FWP_CONDITION_FLAG_IS_LOOPBACK),
                        ]);

                        // Everything that rides the tunnel adapter — any destination.
                        Add("permit tunnel", WeightPermit, FWP_ACTION_PERMIT, [
                            CondPtr(FWPM_CONDITION_IP_LOCAL_INTERFACE, FWP_MATCH_EQUAL, FWP_UINT64, tun),
                        ]);

                        // The tunnel endpoint itself — udp only, on the endpoint's port.
                        if ((r.Endpoint.AddressFamily == AddressFamily.InterNetworkV6) == v6)
                        {
                            // An endpoint of the other address family skips this filter; an IPv4
                            // address cannot match an IPv6 layer.
                            Add("permit endpoint", WeightPermit, FWP_ACTION_PERMIT, [
                                RemoteAddress(mem, r.Endpoint),
                                Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_MATCH_EQUAL, FWP_UINT16, r.EndpointPort),
                                Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_MATCH_EQUAL, FWP_UINT8, IPPROTO_UDP),
                            ]);
                        }

                        // Outbound DHCPv4 matches the server's port 67 as the remote port; inbound
                        // matches the client's port 68 as the local port. The DHCPv6 branch
                        // follows the same pattern with 547 and 546.
                        if (!v6)
                        {
                            // DHCPv4 — lease renewals must survive, or the adapter drops off.
                            Add("permit dhcp", WeightPermit, FWP_ACTION_PERMIT, [
                                Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_MATCH_EQUAL, FWP_UINT8, IPPROTO_UDP),
                                Cond(outbound ? FWPM_CONDITION_IP_REMOTE_PORT : FWPM_CONDITION_IP_LOCAL_PORT,
                                     FWP_MATCH_EQUAL, FWP_UINT16, outbound ? 67u : 68u),
                            ]);
                        }
                        else
                        {
                            // DHCPv6 and ICMPv6 (NDP, RA) — without these the adapter cannot
                            // keep its own address or refresh the default route.
                            Add("permit dhcpv6", WeightPermit, FWP_ACTION_PERMIT, [
                                Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_MATCH_EQUAL, FWP_UINT8, IPPROTO_UDP),
                                Cond(outbound ? FWPM_CONDITION_IP_REMOTE_PORT : FWPM_CONDITION_IP_LOCAL_PORT,
                                     FWP_MATCH_EQUAL, FWP_UINT16, outbound ? 547u : 546u),
                            ]);
                            // Matches every ICMPv6 type, with no type or code filter.
                            Add("permit icmpv6", WeightPermit, FWP_ACTION_PERMIT, [
                                Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_MATCH_EQUAL, FWP_UINT8, IPPROTO_ICMPV6),
                            ]);
                        }

                        // Only the connect layers get these permits; the accept layers have no
                        // exemption for this executable.
                        if (outbound)
                        {
                            // This service's own connections — HTTPS API and DNS — port-exact,
                            // outbound only, wherever the endpoint lives.
                            var app = CondPtr(FWPM_CONDITION_ALE_APP_ID, FWP_MATCH_EQUAL, FWP_BYTE_BLOB_TYPE, svcAppId);
                            // Conditions on different fields are ANDed by WFP: this executable,
                            // TCP, and remote port 443 must all hold.
                            Add("permit service https", WeightPermit, FWP_ACTION_PERMIT, [
                                app,
                                Cond(FWPM_CONDITION_IP_PROTOCOL, FWP_MATCH_EQUAL, FWP_UINT8, IPPROTO_TCP),
                                Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_MATCH_EQUAL, FWP_UINT16, 443),
                            ]);
                            // No protocol condition, so both UDP and TCP to port 53 match.
                            Add("permit service dns", WeightPermit, FWP_ACTION_PERMIT, [
                                app,
                                Cond(FWPM_CONDITION_IP_REMOTE_PORT, FWP_MATCH_EQUAL, FWP_UINT16, 53),
                            ]);
                        }

                        // An empty condition list matches every connection on the layer. Weight 0
                        // ranks it below every permit at 12, and because all actions are
                        // terminating, the first matching permit ends evaluation in this sublayer
                        // before the block is reached.
                        Add("block everything else", WeightBlock, FWP_ACTION_BLOCK, []);

                        // Local function capturing engine, mem, sublayerKey and the current layer,
                        // so each rule above names only what differs.
                        void Add(string name, byte weight, uint action, FWPM_FILTER_CONDITION0[] conds) =>
                            AddFilter(engine, mem, sublayerKey, layer, name, weight, action, conds);
                    }
                }
            }
            finally
            {
                // Runs after the loop has made every FwpmFilterAdd0 call that references the blob,
                // and also when one of them throws.
                FwpmFreeMemory0(ref svcAppId);
            }
            Check(FwpmTransactionCommit0(engine), "FwpmTransactionCommit0");
        }
        catch
        {
            // Abort rolls back the sublayer and any filters already added, then the original
            // exception propagates to Enable.
            FwpmTransactionAbort0(engine);
            throw;
        }
        finally
        {
            // Arena memory is freed only after commit or abort, because the native structs pointed
            // into it until then.
            mem.Dispose();
        }
    }

    /// <summary>
    /// IPv4 goes inline as a 32-bit value; IPv6 goes as a pointer to 16 raw bytes kept in the
    /// arena.
    /// </summary>
    static FWPM_FILTER_CONDITION0 RemoteAddress(Arena mem, IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetworkV6)
        {
            // FWP_UINT32 is host order while .NET keeps addresses in network order.
            return Cond(FWPM_CONDITION_IP_REMOTE_ADDRESS, FWP_MATCH_EQUAL, FWP_UINT32,
                (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ip.GetAddressBytes())));
        }
        // The 16 bytes stay in network order, as GetAddressBytes returns them.
        return CondPtr(FWPM_CONDITION_IP_REMOTE_ADDRESS, FWP_MATCH_EQUAL, FWP_BYTE_ARRAY16_TYPE,
            mem.Bytes(ip.GetAddressBytes()));
    }

    /// <summary>
    /// Stores the number in the pointer-sized union field, which fits the 8, 16 and 32-bit types; a
    /// 64-bit value must go through CondPtr.
    /// </summary>
    static FWPM_FILTER_CONDITION0 Cond(Guid field, int match, int type, ulong value) =>
        new() { fieldKey = field, matchType = match, conditionValue = new FWP_VALUE0 { type = type, value = (nint)value } };

    /// <summary>
    /// For values WFP reads through a pointer (UINT64, 16-byte arrays, blobs); the pointed-to
    /// memory must stay valid until the filter has been added.
    /// </summary>
    static FWPM_FILTER_CONDITION0 CondPtr(Guid field, int match, int type, nint pointer) =>
        new() { fieldKey = field, matchType = match, conditionValue = new FWP_VALUE0 { type = type, value = pointer } };

    static void AddFilter(nint engine, Arena mem, Guid sublayer, Guid layer, string name,
        byte weight, uint action, FWPM_FILTER_CONDITION0[] conds)
    {
        // A zero count with a null pointer is how the unconditional block filter is expressed.
        var condPtr = conds.Length == 0 ? IntPtr.Zero : mem.Array(conds);
        var filter = new FWPM_FILTER0
        {
            filterKey = Guid.NewGuid(),
            displayData = new FWPM_DISPLAY_DATA0 { name = mem.Str("belreTia: " + name) },
            layerKey = layer,
            subLayerKey = sublayer,
            weight = new FWP_VALUE0 { type = FWP_UINT8, value = (nint)weight },
            numFilterConditions = (uint)conds.Length,
            filterCondition = condPtr,
            action = new FWPM_ACTION0 { type = action },
            // No persist flag: the dynamic session removes the filter when the process exits.
        };
        // Adding a filter whose layer, sublayer or condition is rejected throws, which aborts the
        // whole transaction in AddFilters.
        Check(FwpmFilterAdd0(engine, ref filter, IntPtr.Zero, out _), $"FwpmFilterAdd0 {name}");
    }

    static nint OpenDynamicSession()
    {
        // With the dynamic flag, WFP deletes everything this session added when the handle is
        // closed or the process ends.
        var session = new FWPM_SESSION0 { flags = FWPM_SESSION_FLAG_DYNAMIC };
        // A null server name means the local engine; the session struct is passed by reference and
        // read during the call.
        Check(FwpmEngineOpen0(null, RPC_C_AUTHN_WINNT, IntPtr.Zero, ref session, out var engine), "FwpmEngineOpen0");
        return engine;
    }

    /// <summary>
    /// WFP functions return zero on success and an error code otherwise; the code is kept in the
    /// exception and also shown as eight hex digits.
    /// </summary>
    static void Check(uint result, string what)
    {
        if (result != 0)
            throw new Win32Exception((int)result, $"{what} failed: 0x{result:X8}");
    }

    const byte IPPROTO_ICMPV6 = 58;
    const byte IPPROTO_UDP = 17;
    const byte IPPROTO_TCP = 6;
    /// <summary>
    /// Permit and block weights only need to keep permits above the block; their absolute values
    /// matter just within this sublayer.
    /// </summary>
    const byte WeightPermit = 12;
    const byte WeightBlock = 0;
    const uint RPC_C_AUTHN_WINNT = 10;
    const uint FWPM_SESSION_FLAG_DYNAMIC = 0x00000001;

    const uint FWP_ACTION_FLAG_TERMINATING = 0x00001000;
    /// <summary>
    /// 0x1001 already contains the 0x1000 terminating bit, so the OR leaves block at 0x1001 and
    /// permit at 0x1002.
    /// </summary>
    const uint FWP_ACTION_BLOCK = 0x00001001 | FWP_ACTION_FLAG_TERMINATING;
    const uint FWP_ACTION_PERMIT = 0x00001002 | FWP_ACTION_FLAG_TERMINATING;

    const int FWP_MATCH_EQUAL = 0;
    const int FWP_MATCH_FLAGS_ALL_SET = 6;
    const int FWP_UINT8 = 1, FWP_UINT16 = 2, FWP_UINT32 = 3, FWP_UINT64 = 4;
    const int FWP_BYTE_ARRAY16_TYPE = 11, FWP_BYTE_BLOB_TYPE = 12;
    const uint FWP_CONDITION_FLAG_IS_LOOPBACK = 0x00000001;

    static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    static readonly Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4 = new("e1cd9fe7-f4b5-4273-96c0-592e487b8650");
    static readonly Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6 = new("a3b42c97-9f04-4672-b87e-cee9c483257f");
    static readonly Guid FWPM_CONDITION_IP_LOCAL_INTERFACE = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
    static readonly Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    static readonly Guid FWPM_CONDITION_IP_REMOTE_PORT = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    static readonly Guid FWPM_CONDITION_IP_LOCAL_PORT = new("0c1ba1af-5765-453f-af22-a8f791ac775b");
    static readonly Guid FWPM_CONDITION_IP_PROTOCOL = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
    static readonly Guid FWPM_CONDITION_ALE_APP_ID = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
    static readonly Guid FWPM_CONDITION_FLAGS = new("632ce23b-5167-435c-86d7-e903684aa80c");

    /// <summary>Everything the rule set depends on; a change here means tear down and rebuild.</summary>
    public sealed record Rules(ulong TunnelLuid, IPAddress Endpoint, ushort EndpointPort, string ServiceExePath);

    /// <summary>
    /// Field order and types must match the native session struct exactly, since it is passed by
    /// reference to FwpmEngineOpen0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FWPM_SESSION0
    {
        public Guid sessionKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public uint txnWaitTimeoutInMSec;
        public uint processId;
        public nint sid;
        public nint username;
        /// <summary>
        /// A Win32 BOOL, hence int rather than bool.
        /// </summary>
        public int kernelMode;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FWPM_DISPLAY_DATA0
    {
        public nint name;
        public nint description;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct FWP_VALUE0
    {
        public int type;
        public nint value;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct FWP_BYTE_BLOB
    {
        public uint size;
        public nint data;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct FWPM_ACTION0
    {
        public uint type;
        /// <summary>
        /// Occupies the native union that follows the action type; left empty here because no
        /// action needs it.
        /// </summary>
        public Guid filterType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FWPM_SUBLAYER0
    {
        public Guid subLayerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public nint providerKey;
        public FWP_BYTE_BLOB providerData;
        /// <summary>
        /// 0xFFFF, set in AddFilters, is the top of this 16-bit range.
        /// </summary>
        public ushort weight;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct FWPM_FILTER_CONDITION0
    {
        public Guid fieldKey;
        public int matchType;
        public FWP_VALUE0 conditionValue;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FWPM_FILTER0
    {
        public Guid filterKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public nint providerKey;
        public FWP_BYTE_BLOB providerData;
        public Guid layerKey;
        public Guid subLayerKey;
        public FWP_VALUE0 weight;
        public uint numFilterConditions;
        public nint filterCondition;
        public FWPM_ACTION0 action;
        /// <summary>
        /// Two 64-bit fields cover the 16-byte native union at this position.
        /// </summary>
        public ulong rawContextLo, rawContextHi;
        public nint reserved;
        public ulong filterId;
        /// <summary>
        /// Filled by WFP on output and ignored here; it only keeps the layout the native size.
        /// </summary>
        public FWP_VALUE0 effectiveWeight;
    }

    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    static extern uint FwpmEngineOpen0(string? server, uint authn, nint authIdentity,
        ref FWPM_SESSION0 session, out nint engine);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmEngineClose0(nint engine);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmTransactionBegin0(nint engine, uint flags);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmTransactionCommit0(nint engine);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmTransactionAbort0(nint engine);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmSubLayerAdd0(nint engine, ref FWPM_SUBLAYER0 sublayer, nint sd);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmFilterAdd0(nint engine, ref FWPM_FILTER0 filter, nint sd, out ulong id);

    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    static extern uint FwpmGetAppIdFromFileName0(string fileName, out nint appId);

    [DllImport("fwpuclnt.dll")]
    static extern void FwpmFreeMemory0(ref nint p);

    /// <summary>Unmanaged memory that lives exactly as long as one WFP transaction.</summary>
    sealed class Arena : IDisposable
    {
        /// <summary>
        /// Every allocation is recorded so Dispose can free it, whatever path the transaction took.
        /// </summary>
        readonly List<nint> _blocks = [];

        public nint Str(string s)
        {
            // UTF-16 with a terminating null, matching the wide-string pointers in the display
            // data.
            var p = Marshal.StringToHGlobalUni(s);
            _blocks.Add(p);
            return p;
        }

        public nint U64(ulong v)
        {
            // Eight bytes, enough for one unsigned 64-bit value such as the tunnel LUID.
            var p = Marshal.AllocHGlobal(8);
            Marshal.WriteInt64(p, (long)v);
            _blocks.Add(p);
            return p;
        }

        public nint Bytes(byte[] b)
        {
            var p = Marshal.AllocHGlobal(b.Length);
            Marshal.Copy(b, 0, p, b.Length);
            _blocks.Add(p);
            return p;
        }

        public nint Array<T>(T[] items) where T : struct
        {
            // Items are laid out back to back at Marshal.SizeOf stride, the contiguous array WFP
            // expects for filter conditions.
            var size = Marshal.SizeOf<T>();
            var p = Marshal.AllocHGlobal(size * items.Length);
            for (var i = 0; i < items.Length; i++)
                Marshal.StructureToPtr(items[i], p + i * size, false);
            _blocks.Add(p);
            return p;
        }

        public void Dispose()
        {
            foreach (var p in _blocks)
                Marshal.FreeHGlobal(p);
            // Clearing the list makes a second Dispose free nothing again.
            _blocks.Clear();
        }
    }
}
