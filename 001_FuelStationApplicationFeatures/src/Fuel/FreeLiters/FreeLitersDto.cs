/*
 * Read-only shape of a free-liters entry, pairing its fuel type Id with that type's name.
 */
namespace FuelStation.Application.Features.Fuel.FreeLiters;

public record FreeLitersDto(
    Guid    Id,
    Guid    FuelTypeId,
    string  FuelTypeName,
    decimal Liters,
    decimal LumpValue,
    string  Reason);
