/*
 * Read model for a tank, with a fill percentage derived from stock and capacity.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Fuel.Tanks;

public record TankDto(
    Guid Id,
    Guid FuelTypeId,
    string FuelTypeName,
    decimal Capacity,
    decimal Stock,
    int PumpCount
)
{
    /// <summary>
    /// Stock 2500 and Capacity 10000 give 25. A capacity of zero or less gives 0, which avoids
    /// dividing by zero.
    /// </summary>
    public decimal StockPercent => Capacity > 0
        ? Math.Round(Stock / Capacity * 100, 0)
        : 0;
}
