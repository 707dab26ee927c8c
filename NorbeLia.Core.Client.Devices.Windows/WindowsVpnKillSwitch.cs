/*
 * Keeps a Windows machine's traffic inside a VPN tunnel by writing persistent Windows Filtering
 * Platform objects: one provider that carries an owner string, one sublayer, and a set of filters
 * whose keys are numbered from zero off FilterKeyBase. Block first builds every filter spec and
 * the native buffers they point to. Then, inside one WFP transaction, it deletes any earlier
 * objects by their fixed keys and adds the new ones. Unblock runs only the delete half. IsBlocking
 * and Unblock tell whose block is present by reading the owner string back from the provider. A
 * process-wide lock serializes all three calls, and each call opens and closes its own engine
 * handle.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using NorbeLia.Core.Client.VpnServices.Abstractions;
using NorbeLia.Net.Toolkit.Logging;
using NorbeLia.Net.Toolkit.Net;
using NorbeLia.Net.VpnAdapters.WinTun;
using static NorbeLia.Core.Client.Devices.WindowsTun.WinNative.WfpNative;

// ReSharper disable InconsistentNaming
// ReSharper disable BuiltInTypeReferenceStyle

namespace NorbeLia.Core.Client.Devices.WindowsTun;

/// <summary>
/// Instances differ only by owner and service account. The WFP keys are static, so every instance
/// and process shares one block, and a later Block replaces whatever block was there, whoever set
/// it.
/// </summary>
public sealed class WindowsVpnKillSwitch(string owner, string? serviceName) : IVpnKillSwitch
{
    private const int MaxFilterCount = 64; // Lets Unblock remove whatever this version could add.

    private const byte WeightService = 15;
    private const byte WeightTunnel = 14;
    private const byte WeightLoopback = 13;
    private const byte WeightDhcpNdp = 12;
    private const byte WeightDnsServers = 11;
    private const byte WeightBlockDns = 10;
    private const byte WeightPassIpRanges = 9;
    private const byte WeightBlockAll = 0;
    private const byte ProtocolTcp = 6;
    private const byte ProtocolUdp = 17;
    private const byte ProtocolIcmpV6 = 58;
    private const ushort DnsPort = 53;

    // The rules by weight: the service's own account, the tunnel, loopback, DHCP and NDP,
    // DNS only to the given servers, the pass ranges; everything else is blocked.
    private readonly string? _serviceUserSddl = serviceName == null
        ? null // No service account: the service filters are left out.
        : $"O:SYD:(A;;CCRC;;;{GetServiceSid(serviceName)})";

    /// <summary>
    /// The keys are fixed, so a new process can find and delete persistent objects that an earlier
    /// process left behind.
    /// </summary>
    private static readonly Guid ProviderKey = Guid.Parse("7e45054d-79d4-41a8-9bc4-f1409b25dcfe");
    private static readonly Guid SubLayerKey = Guid.Parse("552f1197-0054-4f0b-bc94-d9225d265b5b");
    private static readonly Guid FilterKeyBase = Guid.Parse("146ff0ba-f091-48a7-b02e-585acdfbdb00");
    /// <summary>
    /// Static, so concurrent calls from any instance in this process run one at a time. Between
    /// processes, only WFP's own transaction lock and its wait timeout apply.
    /// </summary>
    private static readonly Lock ChangeLock = new();

    /// <summary>
    /// True only when the provider exists and its stored owner equals this instance's owner. A
    /// block from another owner, or one stored with no owner (the empty string), reads as false.
    /// </summary>
    public Task<bool> IsBlocking(CancellationToken cancellationToken)
    {
        using var scope = ChangeLock.EnterScope();
        var engine = OpenEngine();
        // The engine handle is closed in finally, even when reading the provider throws.
        try { return Task.FromResult(GetOwner(engine) == owner); }
        finally { FwpmEngineClose0(engine); }
    }

    public Task Block(VpnKillSwitchRules rules, CancellationToken cancellationToken)
    {
        using var scope = ChangeLock.EnterScope();
        var engine = OpenEngine();
        try
        {
            // The buffers must outlive the adds. This using scope ends only after the transaction
            // has committed, and WFP copies what it needs during each add.
            using var native = new NativeMemory();
            // Null when the adapter isn't found. Then no tunnel filters are made, so with no pass
            // ranges only the service, loopback, DHCP, NDP and DNS-server permits let anything
            // through.
            var tunnelLuid = GetTunnelLuid(rules.AdapterName);
            // Built before the transaction, so a failure here, such as exceeding MaxFilterCount,
            // throws before anything in WFP changes.
            var filters = CreateFilters(rules, tunnelLuid, native);

            // One transaction: the machine is never left without a block at all nor with ours half-made.
            InTransaction(engine, () =>
            {
                // Deleting first lets Block run again over its own block or over another owner's,
                // since adding objects under keys that already exist would fail.
                Delete(engine);
                Add(engine, filters, native);
            });

            VhLogger.Instance.LogInformation("The kill switch's block is up. Filters: {Filters}, Tunnel: {Tunnel}, PassIpRanges: {PassIpRanges}",
                filters.Count, tunnelLuid != null, rules.PassIpRanges.Count);
        }
        finally { FwpmEngineClose0(engine); }

        return Task.CompletedTask;
    }

    /// <summary>
    /// With anyApp false it lifts only this owner's block. With anyApp true it lifts any block
    /// under these keys, including one whose stored owner is empty.
    /// </summary>
    public Task Unblock(bool anyApp, CancellationToken cancellationToken)
    {
        using var scope = ChangeLock.EnterScope();
        var engine = OpenEngine();
        try
        {
            var who = GetOwner(engine);
            // Example: this owner is "A" and the stored owner is "B". With anyApp false nothing is
            // deleted; with anyApp true everything is deleted and the log says "another".
            if (who == null || (!anyApp && who != owner))
                return Task.CompletedTask;

            InTransaction(engine, () => Delete(engine));
            VhLogger.Instance.LogInformation("The kill switch's block is lifted. Its app: {Owner}",
                who == owner ? "this" : "another");
        }
        finally { FwpmEngineClose0(engine); }

        return Task.CompletedTask;
    }

    private static nint OpenEngine()
    {
        // Flags 0 makes this a non-dynamic session, so objects added through the handle stay after
        // it closes, and the persistent flag keeps them across restarts. The timeout lets a
        // transaction wait up to 10 s for another writer.
        var session = new FwpmSession
        {
            Flags = 0,
            TxnWaitTimeoutInMSec = 10000
        };

        Check(FwpmEngineOpen0(null, uint.MaxValue /* RPC_C_AUTHN_DEFAULT */, nint.Zero, ref session, out var engine),
            "open the Windows Filtering Platform");
        return engine;
    }

    /// <summary>
    /// The commit sits inside the try, so a failed commit also aborts. The abort's own result is
    /// ignored and the first exception is rethrown; nothing is committed unless both the action and
    /// the commit succeed.
    /// </summary>
    private static void InTransaction(nint engine, Action action)
    {
        Check(FwpmTransactionBegin0(engine, 0), "begin a WFP transaction");
        try
        {
            action();
            Check(FwpmTransactionCommit0(engine), "commit a WFP transaction");
        }
        catch
        {
            FwpmTransactionAbort0(engine);
            throw;
        }
    }

    /// <summary>
    /// Returns null when no provider with ProviderKey exists, the empty string when it exists
    /// without data, and otherwise the data read as UTF-16. Size is in bytes, so a 10-byte blob
    /// yields 5 characters.
    /// </summary>
    private static string? GetOwner(nint engine)
    {
        var providerKey = ProviderKey;
        var result = FwpmProviderGetByKey0(engine, ref providerKey, out var provider);
        if (result == 0x80320005) return null; // FWP_E_PROVIDER_NOT_FOUND

        Check(result, "read the kill switch's provider");
        try
        {
            // The provider memory comes from WFP; it is freed in finally once the string has been
            // copied out.
            var fwpmProvider = Marshal.PtrToStructure<FwpmProvider>(provider);
            return fwpmProvider.ProviderData.Data == nint.Zero
                ? string.Empty // Ours, but given no owner to show.
                : Marshal.PtrToStringUni(fwpmProvider.ProviderData.Data, (int)fwpmProvider.ProviderData.Size / 2);
        }
        finally { FwpmFreeMemory0(ref provider); }
    }

    // A missing filter, sublayer, or provider means we're already as clear as we can be this turn.
    private static void Delete(nint engine)
    {
        // Tries all 64 keys rather than only the number just added, so a block with more or fewer
        // filters is removed too; absent keys return not-found and are passed over. Filters refer
        // to the sublayer and provider, so they are deleted before those.
        for (var i = 0; i < MaxFilterCount; i++)
        {
            var filterKey = GetFilterKey(i);
            CheckDeleted(FwpmFilterDeleteByKey0(engine, ref filterKey), 0x80320003 /* FWP_E_FILTER_NOT_FOUND */, "delete a kill switch filter");
        }

        var subLayerKey = SubLayerKey;
        CheckDeleted(FwpmSubLayerDeleteByKey0(engine, ref subLayerKey), 0x80320007 /* FWP_E_SUBLAYER_NOT_FOUND */, "delete the kill switch's sublayer");

        var providerKey = ProviderKey;
        CheckDeleted(FwpmProviderDeleteByKey0(engine, ref providerKey), 0x80320005 /* FWP_E_PROVIDER_NOT_FOUND */, "delete the kill switch's provider");
    }

    /// <summary>
    /// The provider is added first, then the sublayer that names it, then filters that name both,
    /// so each object exists before anything refers to it.
    /// </summary>
    private void Add(nint engine, IReadOnlyList<FilterSpec> filters, NativeMemory native)
    {
        // Stored as UTF-16 without a terminator, matching GetOwner's read of Size / 2 characters.
        var ownerBytes = Encoding.Unicode.GetBytes(owner);
        var provider = new FwpmProvider
        {
            ProviderKey = ProviderKey,
            DisplayData = native.DisplayData("NorbeLia Kill Switch", "Nothing leaves outside the VPN tunnel."),
            Flags = FwpmProviderFlagPersistent,
            ProviderData = new FwpByteBlob
            {
                Size = (uint)ownerBytes.Length,
                Data = native.Bytes(ownerBytes) // WFP copies the provider data; the caller's buffer doesn't need to outlive the call.
            }
        };
        Check(FwpmProviderAdd0(engine, ref provider, nint.Zero), "add the kill switch's provider");

        var subLayer = new FwpmSubLayer
        {
            SubLayerKey = SubLayerKey,
            DisplayData = native.DisplayData("NorbeLia Kill Switch", null),
            Flags = FwpmProviderFlagPersistent,
            ProviderKey = native.Struct(ProviderKey),
            Weight = ushort.MaxValue // Judges before the stack's own sublayers.
        };
        Check(FwpmSubLayerAdd0(engine, ref subLayer, nint.Zero), "add the kill switch's sublayer");

        // Filter i gets key index i, so the keys' last bytes run from 0 to count - 1.
        for (var i = 0; i < filters.Count; i++)
        {
            var filter = filters[i];
            // In the sublayer, the matching filter with the highest weight decides. An outbound
            // packet to port 53 on the tunnel matches "the tunnel" at 14 and passes. The same
            // packet on another interface, to a server not listed, reaches "no DNS" at 10 and is
            // blocked.
            var wfpFilter = new FwpmFilter
            {
                FilterKey = GetFilterKey(i), // Dense from zero, so Unblock can remove anything any version added.
                DisplayData = native.DisplayData("NorbeLia Kill Switch: " + filter.Name, null),
                Flags = FwpmProviderFlagPersistent,
                ProviderKey = native.Struct(ProviderKey),
                LayerKey = filter.LayerKey,
                SubLayerKey = SubLayerKey,
                Weight = new FwpValue { Type = FwpUint8, Value = filter.Weight },
                NumFilterConditions = (uint)filter.Conditions.Count,
                FilterCondition = native.Array(filter.Conditions),
                Action = new FwpmAction { Type = filter.IsPermit ? FwpActionPermit : FwpActionBlock }
            };
            // Any failed add throws, and InTransaction then aborts, so neither these filters nor
            // the deletions before them take effect.
            Check(FwpmFilterAdd0(engine, ref wfpFilter, nint.Zero, out _), $"add the kill switch filter {filter.Name}");
        }
    }

    /// <summary>
    /// Conditions on different fields must all hold, while WFP ORs conditions that share a field.
    /// An empty list matches every packet at that layer.
    /// </summary>
    private sealed record FilterSpec(
        string Name,
        Guid LayerKey,
        byte Weight,
        bool IsPermit,
        IReadOnlyList<FwpmFilterCondition> Conditions);

    private List<FilterSpec> CreateFilters(VpnKillSwitchRules rules, ulong? tunnelLuid, NativeMemory native)
    {
        // Zero when no service name was given; the service permits are then skipped.
        var serviceUserSd = _serviceUserSddl == null ? nint.Zero : native.SecurityDescriptor(_serviceUserSddl);

        var filters = new List<FilterSpec>();
        foreach (var addressFamily in new[] { AddressFamily.InterNetwork, AddressFamily.InterNetworkV6 })
        {
            var isIpV6 = addressFamily == AddressFamily.InterNetworkV6;
            var family = isIpV6 ? "IPv6" : "IPv4";
            // A family's layers get only that family's pass ranges and DNS servers.
            var passIpRanges = rules.PassIpRanges.Where(x => x.AddressFamily == addressFamily).ToArray();
            var dnsServers = rules.DnsServers.Where(x => x.AddressFamily == addressFamily).ToArray();

            // Each family's own ports: V4's DHCP client sends from 68 to 67, V6's from 546 to 547.
            var (dhcpClientPort, dhcpServerPort) = isIpV6 ? ((ushort)546, (ushort)547) : ((ushort)68, (ushort)67);
            foreach (var isOut in new[] { true, false })
            {
                // The ALE connect layers judge outbound connections and the receive/accept layers
                // judge inbound ones, so each direction gets its own filter set.
                var layerKey = isIpV6
                    ? isOut ? LayerAleAuthConnectV6 : LayerAleAuthRecvAcceptV6
                    : isOut ? LayerAleAuthConnectV4 : LayerAleAuthRecvAcceptV4;
                var direction = isOut ? "out" : "in";

                if (serviceUserSd != nint.Zero)
                    filters.Add(new FilterSpec("the service, " + direction + " " + family, layerKey, Weight: WeightService, IsPermit: true,
                        Conditions: [
                            // The security descriptor grants the service's account; a match is an access check against it.
                            NativeMemory.SecurityDescriptorCondition(ConditionAleUserId, serviceUserSd)
                        ]));

                if (tunnelLuid != null)
                    filters.Add(new FilterSpec("the tunnel, " + direction + " " + family, layerKey, Weight: WeightTunnel, IsPermit: true,
                        Conditions: [
                            native.UInt64Condition(ConditionIpLocalInterface, tunnelLuid.Value)
                        ]));

                filters.Add(new FilterSpec("loopback, " + direction + " " + family, layerKey, Weight: WeightLoopback, IsPermit: true,
                    Conditions: [FlagsCondition(1u)])); // FWP_CONDITION_FLAG_IS_LOOPBACK

                // Inbound, the same local and remote fields admit a server's reply sent from port
                // 67 to the client's 68 (547 to 546 for IPv6).
                filters.Add(new FilterSpec("DHCP, " + direction + " " + family, layerKey, Weight: WeightDhcpNdp, IsPermit: true,
                    Conditions: [
                        UInt8Condition(ConditionIpProtocol, ProtocolUdp),
                        UInt16Condition(ConditionIpLocalPort, dhcpClientPort), // The client's port
                        UInt16Condition(ConditionIpRemotePort, dhcpServerPort) // The server's port
                    ]));

                // For ICMPv6, WFP carries the message type in the local-port field, and the five
                // same-field conditions are ORed. Neighbour solicitation (type 135) passes; echo
                // request (128) doesn't match and falls to the block.
                if (isIpV6)
                    filters.Add(new FilterSpec("NDP, " + direction + " " + family, layerKey, Weight: WeightDhcpNdp, IsPermit: true,
                        Conditions: [
                            UInt8Condition(ConditionIpProtocol, ProtocolIcmpV6),
                            UInt16Condition(ConditionIpLocalPort, 133), // RouterSolicitation
                            UInt16Condition(ConditionIpLocalPort, 134), // RouterAdvertisement
                            UInt16Condition(ConditionIpLocalPort, 135), // NeighborSolicitation
                            UInt16Condition(ConditionIpLocalPort, 136), // NeighborAdvertisement
                            UInt16Condition(ConditionIpLocalPort, 137) // Redirect
                        ]));

                // There is no protocol condition, so port 53 covers TCP and UDP alike. The
                // servers' address ranges are ORed and then ANDed with the port: two servers give
                // port 53 AND (address in either).
                if (isOut)
                {
                    // Outbound DNS goes only to the given servers.
                    if (dnsServers.Length > 0)
                        filters.Add(new FilterSpec("DNS servers, " + direction + " " + family, layerKey, Weight: WeightDnsServers, IsPermit: true,
                            Conditions:
                            [
                                UInt16Condition(ConditionIpRemotePort, DnsPort),
                                ..dnsServers.Select(x => native.RangeCondition(ConditionIpRemoteAddress, new IpRange(x)))
                            ]));

                    // At weight 10, below the tunnel (14) and above the pass ranges (9), DNS
                    // inside the tunnel is allowed, while port-53 traffic to a pass range not
                    // among the servers is still blocked.
                    filters.Add(new FilterSpec("no DNS, " + direction + " " + family, layerKey, Weight: WeightBlockDns, IsPermit: false,
                        Conditions: [UInt16Condition(ConditionIpRemotePort, DnsPort)]));
                }

                // Ranges that bypass the tunnel.
                if (passIpRanges.Length > 0)
                    filters.Add(new FilterSpec("the split, " + direction + " " + family, layerKey, Weight: WeightPassIpRanges, IsPermit: true,
                        Conditions: [..passIpRanges.Select(x => native.RangeCondition(ConditionIpRemoteAddress, x))]));

                // A catch-all at weight 0 with no conditions blocks whatever no higher filter in
                // this direction and family permitted.
                filters.Add(new FilterSpec("the rest, " + direction + " " + family, layerKey, Weight: WeightBlockAll, IsPermit: false,
                    Conditions: []));
            }

            // The forward layers judge packets routed through this machine. They get only tunnel
            // and pass-range permits and their own catch-all block, with no loopback, DHCP or DNS
            // rules.
            var forwardLayer = isIpV6 ? LayerIpForwardV6 : LayerIpForwardV4;
            var forwardFamily = "forwarded " + family;

            if (tunnelLuid != null)
            {
                // "Into" matches the tunnel as the forwarding interface and "from" matches it as
                // the local interface, so routed traffic passes when the tunnel is on either side.
                filters.Add(new FilterSpec("into the tunnel, " + forwardFamily, forwardLayer, Weight: WeightTunnel, IsPermit: true,
                    Conditions: [
                        native.UInt64Condition(ConditionIpForwardInterface, tunnelLuid.Value)
                    ]));

                filters.Add(new FilterSpec("from the tunnel, " + forwardFamily, forwardLayer, Weight: WeightTunnel, IsPermit: true,
                    Conditions: [
                        native.UInt64Condition(ConditionIpLocalInterface, tunnelLuid.Value)
                    ]));
            }

            // At the forward layer, the destination-address field takes the place of the remote
            // address used at the ALE layers.
            if (passIpRanges.Length > 0)
                filters.Add(new FilterSpec("the split, " + forwardFamily, forwardLayer, Weight: WeightPassIpRanges, IsPermit: true,
                    Conditions: [..passIpRanges.Select(x => native.RangeCondition(ConditionIpDestinationAddress, x))]));

            filters.Add(new FilterSpec("the rest, " + forwardFamily, forwardLayer, Weight: WeightBlockAll, IsPermit: false,
                Conditions: []));
        }

        // Counts: with nothing optional (no service, tunnel, servers or ranges), IPv4 gives 8
        // filters and IPv6 gives 10, 18 in all. With everything, it is 18 plus 20, 38 in all. Past
        // 64, Delete's keys would not cover every filter, so this throws instead.
        if (filters.Count > MaxFilterCount)
            throw new InvalidOperationException($"The kill switch has more filters than it can remove: {filters.Count}.");

        return filters;
    }

    private static ulong? GetTunnelLuid(string adapterName)
    {
        // A non-zero result from the GUID-to-LUID conversion, such as when no interface has that
        // GUID, yields null.
        var interfaceGuid = WinTunVpnAdapter.BuildGuidFromName(adapterName);
        return ConvertInterfaceGuidToLuid(ref interfaceGuid, out var luid) == 0 ? luid : null;
    }

    // NT SERVICE\<name>'s SID: SHA-1 of the upper-cased service name in UTF-16, as five little-endian dwords.
    private static string GetServiceSid(string serviceName)
    {
        // The 20-byte hash is read at offsets 0, 4, 8, 12 and 16. Each dword is taken
        // little-endian and printed in decimal after S-1-5-80.
        var hash = SHA1.HashData(Encoding.Unicode.GetBytes(serviceName.ToUpperInvariant()));
        var subAuthorities = Enumerable.Range(0, 5)
            .Select(i => BinaryPrimitives.ReadUInt32LittleEndian(hash.AsSpan(i * 4)))
            .ToArray();

        return "S-1-5-80-" + string.Join('-', subAuthorities);
    }

    // FilterKeyBase with its last byte set to the filter's index.
    private static Guid GetFilterKey(int index)
    {
        // ToByteArray gives 16 bytes. Overwriting byte 15 with an index from 0 to 63 keeps the
        // other 15, so the keys differ only there, and the cast fits.
        var key = FilterKeyBase.ToByteArray();
        key[15] = (byte)index;
        return new Guid(key);
    }

    /// <summary>
    /// The value sits directly in the FwpValue, so no native memory is needed, unlike the 64-bit
    /// and range conditions.
    /// </summary>
    private static FwpmFilterCondition UInt8Condition(Guid fieldKey, byte value)
    {
        return new FwpmFilterCondition
        {
            FieldKey = fieldKey,
            MatchType = FwpMatchEqual,
            ConditionValue = new FwpValue { Type = FwpUint8, Value = value }
        };
    }

    private static FwpmFilterCondition UInt16Condition(Guid fieldKey, ushort value)
    {
        return new FwpmFilterCondition
        {
            FieldKey = fieldKey,
            MatchType = FwpMatchEqual,
            ConditionValue = new FwpValue { Type = FwpUint16, Value = value }
        };
    }

    // The condition flags are a FWP_UINT32 field.
    private static FwpmFilterCondition FlagsCondition(uint flags)
    {
        return new FwpmFilterCondition
        {
            FieldKey = ConditionFlags,
            MatchType = FwpMatchFlagsAllSet,
            ConditionValue = new FwpValue { Type = FwpUint32, Value = flags }
        };
    }

    /// <summary>
    /// Any non-zero result throws, with the code as the exception's error number and as 8-digit hex
    /// in its message.
    /// </summary>
    private static void Check(uint error, string action)
    {
        if (error != 0)
            throw new Win32Exception((int)error, $"Could not {action}. Error: 0x{error:X8}");
    }

    /// <summary>
    /// Only the given not-found code is tolerated. Any other non-zero result, including another
    /// object's not-found code, still throws.
    /// </summary>
    private static void CheckDeleted(uint error, uint notFoundError, string action)
    {
        if (error != notFoundError)
            Check(error, action);
    }

    // Holds the native memory the WFP calls need and frees it on dispose.
    private sealed class NativeMemory : IDisposable
    {
        /// <summary>
        /// Each list matches its allocator. _hGlobals holds memory from AllocHGlobal and
        /// StringToHGlobalUni and is freed with FreeHGlobal; _localAllocations holds the converted
        /// security descriptors and is freed with LocalFree.
        /// </summary>
        private readonly List<nint> _hGlobals = [];
        private readonly List<nint> _localAllocations = [];

        public nint Bytes(byte[] bytes)
        {
            var pointer = Alloc(bytes.Length);
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
            return pointer;
        }

        /// <summary>
        /// Copies the value into fresh memory; false because that memory holds no earlier structure
        /// to release.
        /// </summary>
        public nint Struct<T>(T value) where T : struct
        {
            var pointer = Alloc(Marshal.SizeOf<T>());
            Marshal.StructureToPtr(value, pointer, false);
            return pointer;
        }

        /// <summary>
        /// The structs are laid out back to back at offset i * size, so three conditions of size s
        /// take 3s bytes.
        /// </summary>
        public nint Array<T>(IReadOnlyList<T> values) where T : struct
        {
            if (values.Count == 0)
                return nint.Zero; // A filter with no conditions matches everything, as intended.

            var structSize = Marshal.SizeOf<T>();
            var pointer = Alloc(structSize * values.Count);
            for (var i = 0; i < values.Count; i++)
                Marshal.StructureToPtr(values[i], pointer + (i * structSize), false);
            return pointer;
        }

        public FwpmDisplayData DisplayData(string name, string? description)
        {
            return new FwpmDisplayData
            {
                Name = String(name),
                Description = description == null ? nint.Zero : String(description)
            };
        }

        /// <summary>
        /// The converted descriptor comes back in LocalAlloc memory. The returned pointer is to a
        /// byte blob that points at it, which is what SecurityDescriptorCondition places in the
        /// FwpValue.
        /// </summary>
        public nint SecurityDescriptor(string sddl)
        {
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, SddlRevision1,
                out var pointer, out var size))
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    "Could not make the service's user condition.");

            _localAllocations.Add(pointer);
            return Struct(new FwpByteBlob
            {
                Size = size,
                Data = pointer
            });
        }

        public static FwpmFilterCondition SecurityDescriptorCondition(Guid fieldKey, nint sdBlob)
        {
            return new FwpmFilterCondition
            {
                FieldKey = fieldKey,
                MatchType = FwpMatchEqual,
                ConditionValue = new FwpValue { Type = FwpSecurityDescriptorType, Value = sdBlob }
            };
        }

        /// <summary>
        /// A 64-bit value is passed to WFP by pointer, so it is copied into native memory first.
        /// </summary>
        public FwpmFilterCondition UInt64Condition(Guid fieldKey, ulong value)
        {
            return new FwpmFilterCondition
            {
                FieldKey = fieldKey,
                MatchType = FwpMatchEqual,
                ConditionValue = new FwpValue { Type = FwpUint64, Value = Struct(value) }
            };
        }

        public FwpmFilterCondition RangeCondition(Guid fieldKey, IpRange ipRange)
        {
            // V4 ranges are host-ordered dwords; V6 ranges are big-endian (network-order) bytes.
            var rangeData = new FwpRange
            {
                ValueLow = Address(ipRange.FirstIpAddress),
                ValueHigh = Address(ipRange.LastIpAddress)
            };
            return new FwpmFilterCondition
            {
                FieldKey = fieldKey,
                MatchType = FwpMatchRange,
                ConditionValue = new FwpValue { Type = FwpRangeType, Value = Struct(rangeData) }
            };
        }

        private FwpValue Address(IPAddress ipAddress)
        {
            var bytes = ipAddress.GetAddressBytes();
            return ipAddress.AddressFamily == AddressFamily.InterNetwork
                ? new FwpValue { Type = FwpUint32, Value = (uint)((bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3]) }
                : new FwpValue { Type = FwpByteArray16Type, Value = Bytes(bytes) };
        }

        private nint String(string value)
        {
            var pointer = Marshal.StringToHGlobalUni(value); // Zero-terminated.
            _hGlobals.Add(pointer);
            return pointer;
        }

        private nint Alloc(int size)
        {
            var pointer = Marshal.AllocHGlobal(size);
            _hGlobals.Add(pointer);
            return pointer;
        }

        /// <summary>
        /// Frees everything at once. WFP needs the pointers only during its calls, so Dispose must
        /// come after the last add.
        /// </summary>
        public void Dispose()
        {
            foreach (var pointer in _hGlobals)
                Marshal.FreeHGlobal(pointer);

            foreach (var pointer in _localAllocations)
                LocalFree(pointer);
        }
    }
}
