using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Enums;
using FuelStation.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStation.Infrastructure.StationContext;

/// <summary>
/// الدورة المحاسبية المفتوحة للمحطة الحالية. الخدمة singleton فتفتح نطاقاً جديداً لكل استدعاء؛
/// تعيد Guid.Empty حين لا توجد دورة مفتوحة.
/// </summary>
public sealed class LocalCurrentCycleService(IServiceScopeFactory scopeFactory, IStationContext stationContext)
    : ICurrentCycleService
{
    public async Task<Guid> GetCurrentCycleIdAsync(CancellationToken ct = default)
    {
        var stationId = stationContext.StationId;
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        return await db.AccountingCycles
            .Where(c => c.StationId == stationId && c.Status == CycleStatus.Open)
            .OrderByDescending(c => c.StartDate)
            .Select(c => c.Id)
            .FirstOrDefaultAsync(ct);
    }
}
