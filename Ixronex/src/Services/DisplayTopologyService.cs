/*
 * Queries Windows for the active display paths and turns each one into a DisplayTarget holding its
 * GDI device name, connector name and monitor friendly name. Refresh calls ReadActiveTargets,
 * which sizes the buffers with GetDisplayConfigBufferSizes, fills them with QueryDisplayConfig,
 * then asks DisplayConfigGetDeviceInfo for the source and target names of each path. Any failing
 * step makes the whole read return null, so Current only ever changes to a list built from every
 * path of a single query. The private structs mirror the native layouts these calls read and
 * write, so their field order and sizes must stay as they are.
 */
using System.Runtime.InteropServices;

namespace Ixronex.Services;

/// <summary>
/// Reads the active displays through the display configuration API: for each active path its
/// GDI device name (\\.\DISPLAYn), connector kind and monitor friendly name. A read that fails
/// part way (Windows is still reconfiguring) keeps the last complete topology and reports itself
/// through <see cref="LastReadInconclusive"/>.
/// </summary>
public sealed class DisplayTopologyService
{
    /// <summary>
    /// Replaced whole and never changed in place. Volatile makes a reader on another thread see the
    /// newest list reference.
    /// </summary>
    private volatile IReadOnlyList<DisplayTarget> _current = Array.Empty<DisplayTarget>();

    /// <summary>The last complete topology; empty until the first successful read.</summary>
    public IReadOnlyList<DisplayTarget> Current => _current;

    /// <summary>True when the last <see cref="Refresh"/> could not read the whole topology.</summary>
    public bool LastReadInconclusive { get; private set; }

    /// <summary>Reads the active displays at <paramref name="nowUtc"/> and replaces <see cref="Current"/> on success.</summary>
    public void Refresh(DateTime nowUtc)
    {
        // On failure the previous list stays in place, and only the flag and the log record the
        // failure.
        var targets = ReadActiveTargets(out var error);
        if (targets == null)
        {
            LastReadInconclusive = true;
            LogService.Log("DisplayTopology", $"read inconclusive at {nowUtc:HH:mm:ss.fff}Z: {error}; keeping {_current.Count} target(s)");
            return;
        }

        LastReadInconclusive = false;
        // SequenceEqual compares element by element with DisplayTarget's Equals. A log line is
        // written only when the new list differs from the old one, not on every successful
        // refresh. The first successful read always logs, because the start value is empty and a
        // successful read has at least one target.
        var previous = _current;
        _current = targets;
        if (!previous.SequenceEqual(targets))
        {
            LogService.Log("DisplayTopology",
                $"topology at {nowUtc:HH:mm:ss.fff}Z: {targets.Count} target(s) " +
                string.Join(", ", targets.Select(t => $"{t.GdiDeviceName}={t.Connector} \"{t.Name}\"")));
        }
    }

    /// <summary>Null (with the reason) when any step of the read fails.</summary>
    private static List<DisplayTarget>? ReadActiveTargets(out string error)
    {
        error = "";
        // QDC_ONLY_ACTIVE_PATHS limits both the counts and the later query to paths that are
        // currently in use.
        int rc = GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out uint pathCount, out uint modeCount);
        if (rc != ERROR_SUCCESS) { error = $"GetDisplayConfigBufferSizes={rc}"; return null; }

        // The arrays are sized from the counts just read. QueryDisplayConfig writes back the
        // counts it actually filled, and the loop below uses that updated pathCount.
        var paths = new DISPLAYCONFIG_PATH_INFO[pathCount];
        var modes = new DISPLAYCONFIG_MODE_INFO[modeCount];
        // ERROR_INSUFFICIENT_BUFFER here means the configuration changed between the two calls.
        rc = QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, nint.Zero);
        if (rc != ERROR_SUCCESS) { error = $"QueryDisplayConfig={rc}"; return null; }
        // An empty answer counts as a failure, so Current is never replaced by an empty list.
        if (pathCount == 0) { error = "no active paths"; return null; }

        var result = new List<DisplayTarget>((int)pathCount);
        for (int i = 0; i < pathCount; i++)
        {
            var path = paths[i];

            // Each request packet starts with a header giving the query type, the full struct
            // size, and the adapter and id of this path's source. The call fills in the rest of
            // the struct in place.
            var source = new DISPLAYCONFIG_SOURCE_DEVICE_NAME();
            source.header.type = DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;
            source.header.size = (uint)Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>();
            source.header.adapterId = path.sourceInfo.adapterId;
            source.header.id = path.sourceInfo.id;
            rc = DisplayConfigGetDeviceInfo(ref source);
            if (rc != ERROR_SUCCESS) { error = $"source name #{i}={rc}"; return null; }

            // The target name uses the target side's adapter and id, which are separate fields
            // from the source's.
            var target = new DISPLAYCONFIG_TARGET_DEVICE_NAME();
            target.header.type = DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
            target.header.size = (uint)Marshal.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>();
            target.header.adapterId = path.targetInfo.adapterId;
            target.header.id = path.targetInfo.id;
            rc = DisplayConfigGetDeviceInfo(ref target);
            if (rc != ERROR_SUCCESS) { error = $"target name #{i}={rc}"; return null; }

            // Null strings from marshaling become empty, so every DisplayTarget gets non-null
            // names.
            result.Add(new DisplayTarget(
                source.viewGdiDeviceName ?? "",
                ConnectorName(target.outputTechnology),
                target.monitorFriendlyDeviceName ?? ""));
        }
        return result;
    }

    /// <summary>Short name of a DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY value.</summary>
    internal static string ConnectorName(uint outputTechnology) => outputTechnology switch
    {
        0 => "VGA",
        1 => "S-Video",
        2 => "Composite",
        3 => "Component",
        4 => "DVI",
        5 => "HDMI",
        6 => "LVDS",
        8 => "D-JPN",
        9 => "SDI",
        10 => "DP",
        11 => "eDP",
        12 => "UDI",
        13 => "eUDI",
        14 => "SDTV",
        15 => "Miracast",
        16 => "IndirectWired",
        17 => "IndirectVirtual",
        18 => "DP-USB",
        0x80000000 => "Internal",
        _ => "Other"
    };

    /// <summary>
    /// Return code, query flag and request type values passed to or compared against the display
    /// configuration calls.
    /// </summary>
    private const int ERROR_SUCCESS = 0;
    private const uint QDC_ONLY_ACTIVE_PATHS = 0x00000002;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;

    /// <summary>
    /// Adapter identifier in two 32-bit halves. It is only copied from path info into request
    /// headers and never interpreted.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>
    /// Mirrors the native source info field for field. Only adapterId and id are read from it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_SOURCE_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint statusFlags;
    }

    /// <summary>
    /// Mirrors the native target info, so the path array has the element size the native call
    /// writes. Only adapterId and id are read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint outputTechnology;
        public uint rotation;
        public uint scaling;
        public uint refreshRateNumerator;
        public uint refreshRateDenominator;
        public uint scanLineOrdering;
        public int targetAvailable;
        public uint statusFlags;
    }

    /// <summary>
    /// One element of the array QueryDisplayConfig fills. Its size sets the stride of that array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_INFO
    {
        public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
        public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
        public uint flags;
    }

    /// <summary>Only its size matters here: 8 bytes of header, the adapter LUID and a 48-byte union.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct DISPLAYCONFIG_MODE_INFO
    {
        public uint infoType;
        public uint id;
        public LUID adapterId;
    }

    /// <summary>
    /// Common header of every DisplayConfigGetDeviceInfo request. The size field must equal the
    /// whole request struct, which is why callers set it with Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public uint type;
        public uint size;
        public LUID adapterId;
        public uint id;
    }

    /// <summary>
    /// With the Unicode charset, the ByValTStr field marshals as a fixed inline buffer of 32 UTF-16
    /// characters, matching the native array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string viewGdiDeviceName;
    }

    /// <summary>
    /// Fields that are never read still have to remain, so the struct keeps the native size that
    /// goes into its header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint flags;
        public uint outputTechnology;
        public ushort edidManufactureId;
        public ushort edidProductCodeId;
        public uint connectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string monitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string monitorDevicePath;
    }

    /// <summary>
    /// These calls return a Win32 error code directly, which is why rc is compared and logged as a
    /// number.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    /// <summary>
    /// [Out] on the arrays copies what the native call writes back into the managed arrays.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags,
        ref uint numPathArrayElements, [Out] DISPLAYCONFIG_PATH_INFO[] pathArray,
        ref uint numModeInfoArrayElements, [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray,
        nint currentTopologyId);

    /// <summary>
    /// Two overloads of one export, one per request struct, so each packet marshals by ref with its
    /// own layout.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME requestPacket);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME requestPacket);
}
