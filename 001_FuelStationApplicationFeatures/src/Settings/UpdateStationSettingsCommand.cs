/*
 * A MediatR request carrying a station's new name, currency, cycle type and whether advances are
 * deducted from profit.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Common;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Settings;

public record UpdateStationSettingsCommand(
    Guid StationId,
    string Name,
    string Currency,
    CycleType CycleType,
    bool DeductAdvancesFromProfit
) : IRequest, IRequirePermission
{
    /// <summary>
    /// A fixed string exposed through IRequirePermission, independent of the record's values.
    /// </summary>
    public string RequiredPermission => "Settings.Manage";
}
