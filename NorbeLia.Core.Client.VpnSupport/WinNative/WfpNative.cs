/*
 * The Windows Filtering Platform calls the kill switch makes, with the Windows SDK's structs
 * (64-bit layout), constants and layer and condition GUIDs, and the few Win32 calls around them:
 * the interface LUID (iphlpapi), the SDDL conversion (advapi32) and LocalFree (kernel32).
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

// ReSharper disable InconsistentNaming

namespace NorbeLia.Core.Client.Devices.WindowsTun.WinNative;

/// <summary>
/// Declarations only: the uint results are Win32 error codes, 0 meaning success, and each struct
/// must match its native counterpart field for field, since it is handed to the engine by
/// reference.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WfpNative
{
    /// <summary>
    /// Persistent objects stay in the engine after the session that added them has closed.
    /// </summary>
    public const uint FwpmProviderFlagPersistent = 0x00000001; // Also the sublayer's and filter's persistent flag.
    /// <summary>
    /// Passed as stringSdRevision to the SDDL conversion below.
    /// </summary>
    public const uint SddlRevision1 = 1;

    // FWP_DATA_TYPE
    public const uint FwpUint8 = 1;
    public const uint FwpUint16 = 2;
    public const uint FwpUint32 = 3;
    /// <summary>
    /// From FwpUint64 on, FwpValue.Value does not hold the data itself but points to it; FwpUint8
    /// to FwpUint32 sit in Value directly.
    /// </summary>
    public const uint FwpUint64 = 4;
    public const uint FwpByteArray16Type = 11;
    public const uint FwpSecurityDescriptorType = 14;
    public const uint FwpRangeType = 0x102;

    // FWP_MATCH_TYPE
    public const uint FwpMatchEqual = 0;
    /// <summary>
    /// A range match takes an FwpValue of FwpRangeType whose Value points at an FwpRange.
    /// </summary>
    public const uint FwpMatchRange = 5;
    public const uint FwpMatchFlagsAllSet = 6;

    // FWP_ACTION_TYPE: the action with FWP_ACTION_FLAG_TERMINATING (0x1000).
    public const uint FwpActionBlock = 0x1001;
    public const uint FwpActionPermit = 0x1002;

    /// <summary>
    /// Connect layers see outbound connections, RecvAccept layers inbound ones and Forward layers
    /// routed packets; each address family has its own layer, so a rule is needed once per family.
    /// </summary>
    public static readonly Guid LayerAleAuthConnectV4 = Guid.Parse("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    public static readonly Guid LayerAleAuthConnectV6 = Guid.Parse("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    public static readonly Guid LayerAleAuthRecvAcceptV4 = Guid.Parse("e1cd9fe7-f4b5-4273-96c0-592e487b8650");
    public static readonly Guid LayerAleAuthRecvAcceptV6 = Guid.Parse("a3b42c97-9f04-4672-b87e-cee9c483257f");
    public static readonly Guid LayerIpForwardV4 = Guid.Parse("a82acc24-4ee1-4ee1-b465-fd1d25cb10a4");
    public static readonly Guid LayerIpForwardV6 = Guid.Parse("7b964818-19c7-493a-b71f-832c3684d28c");

    /// <summary>
    /// Field keys for FwpmFilterCondition.FieldKey; a condition only works on a layer that carries
    /// its field.
    /// </summary>
    public static readonly Guid ConditionFlags = Guid.Parse("632ce23b-5167-435c-86d7-e903684aa80c");
    public static readonly Guid ConditionAleUserId = Guid.Parse("af043a0a-b34d-4f86-979c-c90371af6e66");
    public static readonly Guid ConditionIpProtocol = Guid.Parse("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
    public static readonly Guid ConditionIpLocalPort = Guid.Parse("0c1ba1af-5765-453f-af22-a8f791ac775b");
    public static readonly Guid ConditionIpRemotePort = Guid.Parse("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    public static readonly Guid ConditionIpRemoteAddress = Guid.Parse("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    public static readonly Guid ConditionIpDestinationAddress = Guid.Parse("2d79133b-b390-45c6-8699-acaceaafa6cf");
    public static readonly Guid ConditionIpLocalInterface = Guid.Parse("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
    public static readonly Guid ConditionIpForwardInterface = Guid.Parse("1076b8a5-6323-4c5e-9810-e8d3fc9e6136");

    // FWPM_DISPLAY_DATA0
    [StructLayout(LayoutKind.Sequential)]
    public struct FwpmDisplayData
    {
        /// <summary>
        /// Pointers to NUL-terminated UTF-16 strings that the caller allocates and keeps alive
        /// until the call returns.
        /// </summary>
        public nint Name;
        public nint Description;
    }

    // FWP_BYTE_BLOB
    [StructLayout(LayoutKind.Sequential)]
    public struct FwpByteBlob
    {
        /// <summary>
        /// Size is the number of bytes at Data.
        /// </summary>
        public uint Size;
        public nint Data;
    }

    // FWP_VALUE0 and FWP_CONDITION_VALUE0: the type, then a union of a small value or a pointer.
    [StructLayout(LayoutKind.Sequential)]
    public struct FwpValue
    {
        /// <summary>
        /// Sequential layout puts 4 bytes of padding after Type, so Value starts at offset 8 and
        /// the struct is 16 bytes on 64-bit, the size of the native type-plus-union.
        /// </summary>
        public uint Type;
        public long Value;
    }

    // FWP_RANGE0
    [StructLayout(LayoutKind.Sequential)]
    public struct FwpRange
    {
        /// <summary>
        /// Both ends carry the same data type, and a range match includes both of them.
        /// </summary>
        public FwpValue ValueLow;
        public FwpValue ValueHigh;
    }

    // FWPM_SESSION0
    [StructLayout(LayoutKind.Sequential)]
    public struct FwpmSession
    {
        public Guid SessionKey;
        public FwpmDisplayData DisplayData;
        public uint Flags;
        public uint TxnWaitTimeoutInMSec;
        public uint ProcessId;
        public nint Sid;
        public nint Username;
        /// <summary>
        /// A Win32 BOOL, so int rather than bool to keep it four bytes wide.
        /// </summary>
        public int KernelMode;
    }

    // FWPM_PROVIDER0
    [StructLayout(LayoutKind.Sequential)]
    public struct FwpmProvider
    {
        /// <summary>
        /// The key by which FwpmProviderGetByKey0 and FwpmProviderDeleteByKey0 find the provider.
        /// </summary>
        public Guid ProviderKey;
        public FwpmDisplayData DisplayData;
        public uint Flags;
        public FwpByteBlob ProviderData;
        public nint ServiceName;
    }

    // FWPM_SUBLAYER0
    [StructLayout(LayoutKind.Sequential)]
    public struct FwpmSubLayer
    {
        public Guid SubLayerKey;
        public FwpmDisplayData DisplayData;
        public uint Flags;
        /// <summary>
        /// A pointer to the provider's GUID, not the GUID itself, so that Guid must stay at a fixed
        /// address for the call.
        /// </summary>
        public nint ProviderKey;
        public FwpByteBlob ProviderData;
        /// <summary>
        /// Sublayers of higher weight are evaluated first.
        /// </summary>
        public ushort Weight;
    }

    // FWPM_FILTER_CONDITION0
    [StructLayout(LayoutKind.Sequential)]
    public struct FwpmFilterCondition
    {
        public Guid FieldKey;
        public uint MatchType;
        /// <summary>
        /// Its Type must suit the field, and for the pointer types the pointed-to data must stay
        /// alive until FwpmFilterAdd0 returns.
        /// </summary>
        public FwpValue ConditionValue;
    }

    // FWPM_ACTION0
    [StructLayout(LayoutKind.Sequential)]
    public struct FwpmAction
    {
        public uint Type;
        public Guid FilterType;
    }

    // The union of rawContext and providerContextKey in FWPM_FILTER0.
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct FwpmFilterContext
    {
        /// <summary>
        /// Both fields start at offset 0, so setting one overwrites the other; the Guid makes the
        /// union 16 bytes.
        /// </summary>
        [FieldOffset(0)] public ulong RawContext;
        [FieldOffset(0)] public Guid ProviderContextKey;
    }

    // FWPM_FILTER0
    [StructLayout(LayoutKind.Sequential)]
    public struct FwpmFilter
    {
        public Guid FilterKey;
        public FwpmDisplayData DisplayData;
        public uint Flags;
        public nint ProviderKey;
        public FwpByteBlob ProviderData;
        /// <summary>
        /// LayerKey takes one of the Layer* GUIDs above; SubLayerKey ties the filter to a sublayer
        /// added with FwpmSubLayerAdd0.
        /// </summary>
        public Guid LayerKey;
        public Guid SubLayerKey;
        /// <summary>
        /// Within a sublayer, filters of higher weight are matched first; its Type decides how
        /// Value is read.
        /// </summary>
        public FwpValue Weight;
        public uint NumFilterConditions;
        /// <summary>
        /// NumFilterConditions and FilterCondition describe one unmanaged array of
        /// FwpmFilterCondition; conditions on different fields must all match, those on the same
        /// field any one of them.
        /// </summary>
        public nint FilterCondition;
        public FwpmAction Action;
        public FwpmFilterContext Context;
        public nint Reserved;
        /// <summary>
        /// Engine-assigned values; the new filter's id comes back through FwpmFilterAdd0's out
        /// parameter.
        /// </summary>
        public ulong FilterId;
        public FwpValue EffectiveWeight;
    }

    /// <summary>
    /// A null server name opens the local engine, and the handle must later go to FwpmEngineClose0.
    /// </summary>
    [DllImport("fwpuclnt", CharSet = CharSet.Unicode)]
    public static extern uint FwpmEngineOpen0(string? serverName, uint authnService, nint authIdentity,
        ref FwpmSession session, out nint engineHandle);

    [DllImport("fwpuclnt")]
    public static extern uint FwpmEngineClose0(nint engineHandle);

    /// <summary>
    /// Adds made between Begin and Commit take effect together; Abort drops all of them.
    /// </summary>
    [DllImport("fwpuclnt")]
    public static extern uint FwpmTransactionBegin0(nint engineHandle, uint flags);

    [DllImport("fwpuclnt")]
    public static extern uint FwpmTransactionCommit0(nint engineHandle);

    [DllImport("fwpuclnt")]
    public static extern uint FwpmTransactionAbort0(nint engineHandle);

    [DllImport("fwpuclnt")]
    public static extern uint FwpmProviderAdd0(nint engineHandle, ref FwpmProvider provider, nint sd);

    /// <summary>
    /// The provider comes back in engine-owned memory, to be released with FwpmFreeMemory0.
    /// </summary>
    [DllImport("fwpuclnt")]
    public static extern uint FwpmProviderGetByKey0(nint engineHandle, ref Guid key, out nint provider);

    [DllImport("fwpuclnt")]
    public static extern uint FwpmProviderDeleteByKey0(nint engineHandle, ref Guid key);

    [DllImport("fwpuclnt")]
    public static extern uint FwpmSubLayerAdd0(nint engineHandle, ref FwpmSubLayer subLayer, nint sd);

    [DllImport("fwpuclnt")]
    public static extern uint FwpmSubLayerDeleteByKey0(nint engineHandle, ref Guid key);

    /// <summary>
    /// sd is an optional security descriptor pointer, such as one from the SDDL conversion below.
    /// </summary>
    [DllImport("fwpuclnt")]
    public static extern uint FwpmFilterAdd0(nint engineHandle, ref FwpmFilter filter, nint sd, out ulong id);

    [DllImport("fwpuclnt")]
    public static extern uint FwpmFilterDeleteByKey0(nint engineHandle, ref Guid key);

    /// <summary>
    /// Takes the pointer by reference so the call can clear it.
    /// </summary>
    [DllImport("fwpuclnt")]
    public static extern void FwpmFreeMemory0(ref nint p);

    [DllImport("iphlpapi")]
    public static extern uint ConvertInterfaceGuidToLuid(ref Guid interfaceGuid, out ulong interfaceLuid);

    /// <summary>
    /// The W entry point is named outright; SetLastError lets a false result be explained through
    /// Marshal.GetLastWin32Error, and the returned descriptor must be released with LocalFree.
    /// </summary>
    [DllImport("advapi32", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string stringSecurityDescriptor,
        uint stringSdRevision, out nint securityDescriptor, out uint securityDescriptorSize);

    [DllImport("kernel32")]
    public static extern nint LocalFree(nint hMem);
}
