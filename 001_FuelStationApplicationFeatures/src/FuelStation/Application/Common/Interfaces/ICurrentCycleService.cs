/*
 * Supplies, asynchronously, the identifier of the accounting cycle currently in effect.
 */
namespace FuelStation.Application.Common.Interfaces;

public interface ICurrentCycleService
{
    Task<Guid> GetCurrentCycleIdAsync(CancellationToken ct = default);
}
