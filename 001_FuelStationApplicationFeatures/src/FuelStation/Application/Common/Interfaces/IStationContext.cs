/*
 * Provides one station identifier to code that needs a station scope.
 */
namespace FuelStation.Application.Common.Interfaces;

public interface IStationContext
{
    Guid StationId { get; }
}
