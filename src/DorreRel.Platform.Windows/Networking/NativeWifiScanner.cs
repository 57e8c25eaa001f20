/*
 * Starts a Wi-Fi scan through the native WLAN API and blocks a thread-pool thread until the scan
 * reports completion or failure, the timeout passes, or cancellation is requested. The async entry
 * point only moves the blocking work onto the thread pool. The blocking method opens a client
 * handle, takes the first interface from the enumeration helper, registers a callback that sets a
 * shared event, then requests the scan and waits on that event. Its finally block deregisters the
 * callback and closes the handle when one was opened, then disposes the event.
 */
using System.Runtime.InteropServices;

namespace DorreRel.Platform.Windows.Networking;

public static class NativeWifiScanner
{
    private const uint NotificationSourceAcm = 0x08;
    private const uint AcmScanComplete = 7;
    private const uint AcmScanFail = 8;

    [DllImport("wlanapi.dll")]
    private static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

    [DllImport("wlanapi.dll")]
    private static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

    [DllImport("wlanapi.dll")]
    private static extern int WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

    [DllImport("wlanapi.dll")]
    private static extern int WlanScan(IntPtr clientHandle, ref Guid interfaceGuid, IntPtr dot11Ssid, IntPtr ieData, IntPtr reserved);

    [DllImport("wlanapi.dll")]
    private static extern int WlanRegisterNotification(IntPtr clientHandle, uint notifSource, bool ignoreDuplicate, WlanNotificationCallback callback, IntPtr context, IntPtr reserved, out uint prevNotifSource);

    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(IntPtr memory);

    private delegate void WlanNotificationCallback(ref WlanNotificationData data, IntPtr context);

    private struct WlanNotificationData
    {
        public uint NotificationSource;
        public uint NotificationCode;
        public Guid InterfaceGuid;
        public uint DataSize;
        public IntPtr Data;
    }

    /// <summary>
    /// Triggers a fresh network scan on the PC's first Wi-Fi adapter and waits for it to finish
    /// (or time out). Returns true when Windows reports that the scan completed or failed
    /// before the timeout, false otherwise.
    /// </summary>
    public static Task<bool> TriggerScanAndWaitAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // If the token is already cancelled, the task is cancelled without running; cancellation
        // during the wait surfaces as a false result instead, because the inner method catches the
        // exception.
        return Task.Run(() => TriggerScanAndWait(timeout, ct), ct);
    }

    private static bool TriggerScanAndWait(TimeSpan timeout, CancellationToken ct)
    {
        IntPtr handle = IntPtr.Zero;
        // Shared between the native callback thread, which sets it, and this thread, which waits
        // on it.
        var done = new ManualResetEventSlim(false);

        WlanNotificationCallback callback = (ref WlanNotificationData data, IntPtr _) =>
        {
            // Notifications from other sources are ignored; among ACM notifications, only the
            // scan-complete and scan-fail codes end the wait, so a failed scan still returns true.
            if (data.NotificationSource is not NotificationSourceAcm)
            {
                return;
            }

            if (data.NotificationCode is AcmScanComplete or AcmScanFail)
            {
                done.Set();
            }
        };

        try
        {
            // Any nonzero return code is treated as failure; every early return here skips the
            // wait and reports false.
            if (WlanOpenHandle(2, IntPtr.Zero, out _, out handle) != 0 || handle == IntPtr.Zero)
            {
                return false;
            }

            if (!TryGetFirstInterfaceGuid(handle, out var guid))
            {
                return false;
            }

            // Registration has to come before the scan request so a scan that finishes very
            // quickly still signals the event.
            if (WlanRegisterNotification(handle, NotificationSourceAcm, true, callback, IntPtr.Zero, IntPtr.Zero, out _) != 0)
            {
                return false;
            }

            if (WlanScan(handle, ref guid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                return false;
            }

            // Returns false when the timeout elapses first; a cancelled token throws
            // OperationCanceledException, which the catch below turns into false.
            return done.Wait(timeout, ct);
        }
        catch
        {
            return false;
        }
        finally
        {
            // Must deregister BEFORE WlanCloseHandle: native code caches this exact delegate
            // instance for the lifetime of the subscription. Keep the reference reachable until
            // here so the GC can't collect it.
            if (handle != IntPtr.Zero)
            {
                try
                {
                    WlanRegisterNotification(handle, 0 /* WLAN_NOTIFICATION_SOURCE_NONE */, true, null!, IntPtr.Zero, IntPtr.Zero, out _);
                }
                catch
                {
                    // Best-effort cleanup.
                }

                try
                {
                    WlanCloseHandle(handle, IntPtr.Zero);
                }
                catch
                {
                    // Best-effort cleanup.
                }
            }

            // Dispose runs only after deregistration, so the callback no longer has a live
            // subscription when the event is disposed.
            GC.KeepAlive(callback);
            done.Dispose();
        }
    }

    /// <summary>
    /// Enumerates WLAN interfaces and returns the GUID of the first entry only; when several
    /// adapters exist, the rest are ignored.
    /// </summary>
    private static bool TryGetFirstInterfaceGuid(IntPtr handle, out Guid guid)
    {
        guid = Guid.Empty;
        IntPtr list = IntPtr.Zero;
        try
        {
            if (WlanEnumInterfaces(handle, IntPtr.Zero, out list) != 0 || list == IntPtr.Zero)
            {
                return false;
            }

            // The list starts with a 4-byte item count; zero interfaces means there is nothing to
            // scan.
            var count = Marshal.ReadInt32(list);
            if (count <= 0)
            {
                return false;
            }

            var bytes = new byte[16];
            // The 16 bytes at offset 8 are read as the first entry's interface GUID.
            Marshal.Copy(IntPtr.Add(list, 8), bytes, 0, 16);
            guid = new Guid(bytes);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (list != IntPtr.Zero)
            {
                try
                {
                    // The list is freed on every path once enumeration returned a pointer,
                    // including when the count was zero.
                    WlanFreeMemory(list);
                }
                catch
                {
                    // Best-effort cleanup.
                }
            }
        }
    }
}
