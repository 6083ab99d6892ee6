using System.Diagnostics.CodeAnalysis;
using FuelStation.Domain.Entities;
using FuelStation.Infrastructure.Persistence.Tenant;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Infrastructure.Sync;

/// <summary>
/// الكيانات التي تُزامَن بين المحطة والسحابة: كل كيان تخطّطه <see cref="StationDbContext"/>،
/// باسم نوعه، عدا سجلات المزامنة نفسها (ChangeLog و License و SyncIngestLog)،
/// وإلا لسجّل كل حفظٍ للمزامنة نفسَه.
/// </summary>
public static class SyncEntityCatalog
{
    private static readonly Dictionary<string, Type> ByName = typeof(StationDbContext)
        .GetProperties()
        .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
        .Select(p => p.PropertyType.GetGenericArguments()[0])
        .Where(t => t != typeof(ChangeLog) && t != typeof(License) && t != typeof(SyncIngestLog))
        .ToDictionary(t => t.Name, StringComparer.Ordinal);

    public static bool IsSyncable(Type type) => ByName.TryGetValue(type.Name, out var known) && known == type;

    public static string? NameOf(Type type) => IsSyncable(type) ? type.Name : null;

    public static bool TryGetType(string name, [NotNullWhen(true)] out Type? type) => ByName.TryGetValue(name, out type);
}
