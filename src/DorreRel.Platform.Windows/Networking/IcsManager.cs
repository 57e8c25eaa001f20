/*
 * Turns Windows Internet Connection Sharing on and off through the late-bound COM sharing manager,
 * using one connection as the public side and one as the private side. Each public method makes
 * its own manager and returns null or false when it can't be created or the work fails. Enable
 * records which connections were sharing, clears sharing on every connection, then sets the
 * requested pair. Disable clears everything and can re-apply a snapshot that Enable or
 * CaptureCurrent returned.
 */
using System;

namespace DorreRel.Platform.Windows.Networking;

/// <summary>
/// Windows Internet Connection Sharing 管理器。通过 HNetCfg.HNetShare COM 对象启用/禁用网卡共享。
/// </summary>
public static class IcsManager
{
    /// <summary>
    /// These are the values passed to EnableSharing and compared with SharingConnectionType, so
    /// they must match the COM enumeration.
    /// </summary>
    private const int SharingTypePublic = 0;
    private const int SharingTypePrivate = 1;

    /// <summary>
    /// 以 publicConnectionGuid 作为公网侧、privateConnectionGuid 作为内网侧启用 ICS。
    /// 启用前会先捕获当前快照，返回值携带当时的 PublicGuid/PrivateGuid 用于断开时恢复。
    /// </summary>
    public static IcsSnapshot? Enable(string publicConnectionGuid, string privateConnectionGuid)
    {
        object? mgr = CreateManager();
        if (mgr is null) return null;
        try
        {
            dynamic? dynMgr = mgr;
            // Returns null if sharing isn't installed, before anything is changed.
            if (!dynMgr!.SharingInstalled) return null;
            // The snapshot is taken before DisableAll so that it holds the earlier state, not the
            // new one.
            IcsSnapshot snapshot = CaptureSnapshot(mgr);
            // The result of DisableAll is ignored here: a connection that fails to disable doesn't
            // stop the new pair from being enabled.
            DisableAll(mgr);
            dynamic? pubCfg = FindConfig(mgr, publicConnectionGuid);
            dynamic? privCfg = FindConfig(mgr, privateConnectionGuid);
            if (pubCfg is null || privCfg is null) return null;
            pubCfg.EnableSharing(SharingTypePublic);
            privCfg.EnableSharing(SharingTypePrivate);
            return snapshot;
        }
        catch { return null; }
    }

    /// <summary>捕获当前 ICS 配置快照（启用 ICS 前调用以便断开时恢复）。</summary>
    public static IcsSnapshot? CaptureCurrent()
    {
        object? mgr = CreateManager();
        if (mgr is null) return null;
        try
        {
            dynamic? dynMgr = mgr;
            return dynMgr!.SharingInstalled ? CaptureSnapshot(mgr) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// 禁用所有连接上的 ICS。若传入的 restore.Public/Private 非空，会尝试把网卡共享方向
    /// 恢复到启用前的状态；否则仅执行 DisableAll。
    /// </summary>
    public static bool Disable(IcsSnapshot? restore)
    {
        object? mgr = CreateManager();
        if (mgr is null) return false;
        try
        {
            // Restoring is skipped when any connection fails to disable, and the method reports
            // false.
            if (!DisableAll(mgr)) return false;
            if (restore is null) return true;
            // Each side is restored only if its GUID was captured and a connection with that GUID
            // is still listed; otherwise it is skipped and the result stays true.
            if (restore.PublicGuid is not null)
            {
                dynamic? c = FindConfig(mgr, restore.PublicGuid);
                if (c is not null) c.EnableSharing(SharingTypePublic);
            }
            if (restore.PrivateGuid is not null)
            {
                dynamic? c = FindConfig(mgr, restore.PrivateGuid);
                if (c is not null) c.EnableSharing(SharingTypePrivate);
            }
            return true;
        }
        catch { return false; }
    }

    private static object? CreateManager()
    {
        try
        {
            // With throwOnError false, an unregistered ProgID gives null instead of an exception.
            var type = Type.GetTypeFromProgID("HNetCfg.HNetShare", false);
            return type is null ? null : Activator.CreateInstance(type);
        }
        catch { return null; }
    }

    private static IcsSnapshot CaptureSnapshot(object mgr)
    {
        string? publicGuid = null;
        string? privateGuid = null;
        try
        {
            // If several connections report the same sharing type, the last one enumerated wins.
            // Errors on one connection skip only that connection. An enumeration error keeps
            // whatever was gathered so far.
            foreach (object conn in (System.Collections.IEnumerable)((dynamic)mgr).EnumEveryConnection)
            {
                try
                {
                    var sharing = ((dynamic)mgr).INetSharingConfigurationForINetConnection(conn);
                    if (!(bool)sharing.SharingEnabled) continue;
                    int type = (int)sharing.SharingConnectionType;
                    string guid = (string)((dynamic)mgr).NetConnectionProps(conn).Guid;
                    if (type == SharingTypePublic) publicGuid = guid;
                    else if (type == SharingTypePrivate) privateGuid = guid;
                }
                catch { }
            }
        }
        catch { }
        return new IcsSnapshot(publicGuid, privateGuid);
    }

    /// <summary>禁用所有连接上的 ICS；任一连接禁用失败或无法枚举连接时返回 false。</summary>
    private static bool DisableAll(object mgr)
    {
        bool allOk = true;
        try
        {
            // A failure on one connection clears allOk but the loop goes on, so the remaining
            // connections are still disabled.
            foreach (object conn in (System.Collections.IEnumerable)((dynamic)mgr).EnumEveryConnection)
            {
                try
                {
                    var sharing = ((dynamic)mgr).INetSharingConfigurationForINetConnection(conn);
                    if ((bool)sharing.SharingEnabled)
                        sharing.DisableSharing();
                }
                catch { allOk = false; }
            }
        }
        catch { allOk = false; }
        return allOk;
    }

    private static object? FindConfig(object mgr, string connectionGuid)
    {
        try
        {
            foreach (object conn in (System.Collections.IEnumerable)((dynamic)mgr).EnumEveryConnection)
            {
                try
                {
                    var guid = (string)((dynamic)mgr).NetConnectionProps(conn).Guid;
                    // GUIDs are matched ignoring case, and the first match is returned.
                    // Connections whose properties throw are passed over.
                    if (string.Equals(guid, connectionGuid, StringComparison.OrdinalIgnoreCase))
                        return ((dynamic)mgr).INetSharingConfigurationForINetConnection(conn);
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    /// <summary>ICS 配置目标快照，用于断开连接时把公网/内网网卡共享方向恢复到工具接管前的状态。</summary>
    public sealed record IcsSnapshot(string? PublicGuid, string? PrivateGuid);
}
