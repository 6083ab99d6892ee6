/*
 * Display models for the admin screens: PluginRow derives its status text and color from
 * IsFirstParty, and PermissionItem's IsGranted raises change notifications through ViewModelBase.
 */
using FuelStationSystem.Common;

namespace FuelStationSystem.ViewModels.Admin;


/// <summary>بيانات عرض لكل إضافة محمّلة.</summary>
public class PluginRow
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Version { get; init; } = "";
    public bool IsFirstParty { get; init; }
    public string StatusIcon => IsFirstParty ? "✅ معتمدة" : "⚠ خارجية";
    public string StatusColor => IsFirstParty ? "#15803d" : "#b45309";
    /// <summary>
    /// One display string, which PluginsViewModel fills with a comma-joined list or a placeholder.
    /// </summary>
    public string Dependencies { get; init; } = "";
}

/// <summary>عنصر صلاحية في واجهة إدارة الصلاحيات.</summary>
public class PermissionItem : ViewModelBase
{
    public string Code { get; init; } = "";
    public string Description { get; init; } = "";
    public string Module { get; init; } = "";

    private bool _isGranted;
    public bool IsGranted { get => _isGranted; set => SetProperty(ref _isGranted, value); }
}
