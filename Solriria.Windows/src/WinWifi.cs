using System.Runtime.InteropServices;
using Solriria.Core;
using Microsoft.Win32;

namespace Solriria.Windows;

// Asks Windows for the network this PC is on — through
// wlanapi.dll, which ships with Windows. Version 2 of the API.
//
// The answers come back written into memory; what is read from
// them is turned into names and kinds by WifiRules.
internal static class WinWifi
{
    // The one answer asked for — what is connected right now.
    const int OpcodeCurrentConnection = 7;

    // The interface state meaning connected
    const int StateConnected = 1;

    // A user who said no here, and the service that is off.
    // Neither is retried
    const uint ErrorAccessDenied = 5;
    const uint ErrorServiceNotActive = 1062;

    // The list of interfaces: after a count and an index, each
    // interface a fixed 532 bytes (WLAN_INTERFACE_INFO), its state
    // at 528. In the connection's answer (WLAN_CONNECTION_ATTRIBUTES):
    // at 520 the length of the name, at 524 the name, at 596 how it
    // is joined, at 600 how it is encrypted.
    const int ListItems = 8;
    const int ItemSize = 532;
    const int ItemState = 528;
    const int SsidLength = 520;
    const int SsidBytes = 524;
    const int Auth = 596;
    const int Cipher = 600;

    // The whole of WLAN_CONNECTION_ATTRIBUTES, up to and including
    // the cipher
    const int AttributesSize = 604;

    [DllImport("wlanapi.dll")]
    static extern uint WlanOpenHandle(uint clientVersion, nint reserved, out uint negotiated, out nint handle);

    [DllImport("wlanapi.dll")]
    static extern uint WlanCloseHandle(nint handle, nint reserved);

    [DllImport("wlanapi.dll")]
    static extern uint WlanEnumInterfaces(nint handle, nint reserved, out nint list);

    [DllImport("wlanapi.dll")]
    static extern uint WlanQueryInterface(nint handle, nint guid, int opcode, nint reserved, out uint size, out nint data, nint valueType);

    [DllImport("wlanapi.dll")]
    static extern void WlanFreeMemory(nint memory);

    // Asks each Wi-Fi adapter what it is connected to
    public static WifiNow Now()
    {
        nint handle = nint.Zero;
        nint list = nint.Zero;
        try
        {
            uint opened;
            try
            {
                // Client version 2 is asked for, and the negotiated version is discarded.
                opened = WlanOpenHandle(2, nint.Zero, out _, out handle);
            }
            catch (DllNotFoundException)
            {
                // Not Windows at all — this should not be reached
                // on one, and is treated as having none
                return new WifiNow(WifiAsk.NoAdapter, "", null, 0);
            }

            // A stopped WLAN service is reported as having no Wi-Fi, with its code kept, rather
            // than as unreadable.
            if (opened == ErrorServiceNotActive)
            {
                return new WifiNow(WifiAsk.NoAdapter, "", null, (int)opened);
            }

            if (opened != 0)
            {
                return new WifiNow(WifiAsk.Failed, "", null, (int)opened);
            }

            opened = WlanEnumInterfaces(handle, nint.Zero, out list);
            if (opened != 0)
            {
                return new WifiNow(WifiAsk.Failed, "", null, (int)opened);
            }

            var count = Marshal.ReadInt32(list, 0);
            // No interfaces means no adapter at all. This is told apart from an adapter that is
            // not connected, which is NotConnected below.
            if (count <= 0)
            {
                return new WifiNow(WifiAsk.NoAdapter, "", null, 0);
            }

            WifiNow? asking = null;
            for (var i = 0; i < count; i++)
            {
                // Each interface comes after the 8-byte header of count and index, so the third
                // one (i = 2) starts at list + 8 + 2 × 532 = list + 1072, and its state is at list
                // + 1600.
                var item = list + ListItems + i * ItemSize;
                if (Marshal.ReadInt32(item, ItemState) != StateConnected)
                {
                    continue;
                }

                // item points at the start of the entry, where WLAN_INTERFACE_INFO holds the
                // interface GUID, so it is passed as the GUID pointer.
                var queried = WlanQueryInterface(handle, item, OpcodeCurrentConnection,
                    nint.Zero, out var size, out var data, nint.Zero);

                if (queried != 0)
                {
                    // ??= keeps only the first failure or nameless answer. A later adapter that
                    // gives a name is still returned ahead of it.
                    asking ??= queried == ErrorAccessDenied
                        ? new WifiNow(WifiAsk.LocationOff, "", null, (int)queried)
                        : new WifiNow(WifiAsk.Failed, "", null, (int)queried);
                    continue;
                }

                try
                {
                    var read = Read(data, size);

                    // The name read is the answer — a name not
                    // read is kept: another connection may have
                    // given one without asking
                    if (read.Ask == WifiAsk.Connected)
                    {
                        return read;
                    }

                    asking ??= read;
                }
                finally
                {
                    // Once the query has succeeded, data is freed on every path out, including the
                    // early return of a named answer.
                    WlanFreeMemory(data);
                }
            }

            // A Wi-Fi adapter, but none of them connected
            return asking ?? new WifiNow(WifiAsk.NotConnected, "", null, 0);
        }
        finally
        {
            // The list is freed before the handle it came from. The zero checks cover an open or
            // enumeration that failed before writing either one.
            if (list != nint.Zero) WlanFreeMemory(list);
            if (handle != nint.Zero) WlanCloseHandle(handle, nint.Zero);
        }
    }

    static WifiNow Read(nint data, uint size)
    {
        // Built against this offset — an answer shorter than the
        // structure's end will not be read past it
        if (size < AttributesSize)
        {
            // The size is returned negated in the error field, so a 600-byte answer gives -600.
            return new WifiNow(WifiAsk.Failed, "", null, -(int)size);
        }

        // An SSID is at most 32 bytes. The range check below also keeps the copy inside the 604
        // bytes checked above: 524 + 32 = 556.
        var length = Marshal.ReadInt32(data, SsidLength);

        // No name, or more than thirty-two bytes: the name was withheld
        if (length is <= 0 or > WifiRules.MaxSsidBytes)
        {
            return new WifiNow(WifiAsk.LocationOff, "", null, 0);
        }

        var bytes = new byte[length];
        Marshal.Copy(data + SsidBytes, bytes, 0, length);

        var text = WifiRules.SsidText(bytes);
        if (text is null)
        {
            return new WifiNow(WifiAsk.NotText, "", null, 0);
        }

        return new WifiNow(
            WifiAsk.Connected,
            text,
            WifiRules.FromWindows(
                Marshal.ReadInt32(data, Auth),
                Marshal.ReadInt32(data, Cipher)),
            0);
    }

    const string LocationKey =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager"
        + @"\ConsentStore\location";

    // The three location switches: for the machine, for apps, and
    // for desktop apps. Each is null when it could not be read
    public static LocationSwitches Location()
    {
        static bool? Read(RegistryKey root, string path)
        {
            try
            {
                using var key = root.OpenSubKey(path);
                // A value that is missing or is not a string gives null, not "denied".
                if (key?.GetValue("Value") is not string value)
                {
                    // Not there, in the setting asked of
                    return null;
                }

                // Any string other than "Allow", in any case, counts as off.
                return value.Equals("Allow", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Unreadable: unknown
                return null;
            }
        }

        return new LocationSwitches(
            Read(Registry.LocalMachine, LocationKey),
            Read(Registry.CurrentUser, LocationKey),
            Read(Registry.CurrentUser, LocationKey + @"\NonPackaged"));
    }

    // The Windows build number
    public static int Build => Environment.OSVersion.Version.Build;

    // Self-test: what this machine answers, in one line
    public static string Probe()
    {
        var now = Now();

        // Three states are kept so that an unread switch is never shown as off.
        static string On(bool? state) => state is null ? "unread" : state == true ? "on" : "off";
        var location = Location();

        var what = now.Ask switch
        {
            WifiAsk.Connected => $"on Wi-Fi, its name read ({System.Text.Encoding.UTF8.GetByteCount(now.Ssid)} bytes), "
                             + $"{(now.Kind is { } kind ? WifiRules.Word(kind) : "802.1X, no code")}",
            WifiAsk.NoAdapter => "this PC has no Wi-Fi" + (now.Error == 0 ? "" : $" (the WLAN service: {now.Error})"),
            WifiAsk.NotConnected => "a Wi-Fi adapter, not on a network",
            WifiAsk.LocationOff => "the name refused: Location (Windows 11 24H2)",
            WifiAsk.NotText => "a name that isn't text",
            _ => $"error {now.Error}"
        };
        return $"{what}; Location: services {On(location.Services)}, "
               + $"apps {On(location.Apps)}, desktop apps {On(location.DesktopApps)}; "
               + $"Windows build {Build}";
    }
}
