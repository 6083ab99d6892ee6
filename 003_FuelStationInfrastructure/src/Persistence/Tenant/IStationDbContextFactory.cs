using Microsoft.EntityFrameworkCore;

namespace FuelStation.Infrastructure.Persistence.Tenant;

/// <summary>
/// يفتح سياق قاعدة بيانات محطة فرعية محدَّدة.
/// </summary>
public interface IStationDbContextFactory
{
    /// <summary>
    /// Opens the database of one branch station, identified by stationId.
    /// </summary>
    Task<StationDbContext> CreateAsync(Guid stationId, CancellationToken ct = default);
}
