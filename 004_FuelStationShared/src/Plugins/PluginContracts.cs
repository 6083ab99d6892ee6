using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStation.Shared.Plugins;

/// <summary>Metadane modułu (Core lub wtyczka).</summary>
public sealed class ModuleManifest
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// The version is typed here, while the package manifest keeps its version as a string.
    /// </summary>
    public required Version Version { get; init; }
    public IReadOnlyList<string> Dependencies { get; init; } = [];
    /// <summary>True = Core kompilowany z repo; false = wtyczka podłączana w runtime.</summary>
    public bool IsFirstParty { get; init; } = true;
    /// <summary>Kody RBAC rejestrowane przez moduł.</summary>
    public IReadOnlyList<string> PermissionCodes { get; init; } = [];
}

/// <summary>
/// One entry is written per checked plugin file, whether it was accepted or rejected. Reason is
/// required either way.
/// </summary>
public sealed class PluginLoadAuditEntry
{
    public required string FileName { get; init; }
    public bool Accepted { get; init; }
    public required string Reason { get; init; }
    /// <summary>
    /// PublisherId, PluginId and Version can stay null when the file is rejected before its
    /// manifest is read.
    /// </summary>
    public string? PublisherId { get; init; }
    public string? PluginId { get; init; }
    public string? Version { get; init; }
    public DateTime CheckedAtUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>Manifest paczki dystrybuowanej poza repo (ładowanie w runtime).</summary>
public sealed class PluginPackageManifest
{
    public required string Id { get; init; }
    public required string Version { get; init; }
    public required string AssemblyFileName { get; init; }
    /// <summary>
    /// The hash and signature bind the package manifest to its assembly file and to PublisherId.
    /// </summary>
    public required string FileSha256 { get; init; }
    public required string PublisherId { get; init; }
    public required string Signature { get; init; }
    public DateTime SignedAtUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>Zaufany wydawca pluginów.</summary>
public sealed class TrustedPublisher
{
    public required string PublisherId { get; init; }
    public required string Name { get; init; }
    public required string PublicKeyPem { get; init; }
    /// <summary>
    /// Revoked can be set after creation, so a publisher can lose trust without its record being
    /// deleted.
    /// </summary>
    public bool Revoked { get; set; }
    public string? Notes { get; set; }
    public DateTime AddedAtUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Kontrakt modułu (Core lub wtyczka).
/// </summary>
public interface IModule
{
    /// <summary>
    /// The manifest lists Dependencies by module Id, and PermissionCodes lists the RBAC codes the
    /// module registers.
    /// </summary>
    ModuleManifest Manifest { get; }

    /// <summary>Rejestracja serwisów biznesowych i repozytoriów.</summary>
    void RegisterServices(IServiceCollection services);

    /// <summary>
    /// Deklaracja encji modułu w modelu EF.
    /// </summary>
    void ConfigureEntities(ModelBuilder modelBuilder);
}
