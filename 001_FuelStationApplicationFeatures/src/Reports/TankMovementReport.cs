/*
 * Shapes for a tank movement report: a MediatR query naming a station, with optional date bounds
 * and fuel type, and a result holding a station header, rows and summary totals.
 */
using System;
using System.Collections.Generic;
using FuelStation.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Reports;

public record TankMovementSummary(
    decimal TotalIncoming,
    decimal TotalSales,
    decimal TotalFree,
    decimal Remaining
);

public record TankMovementReportDto(
    StationHeaderDto Station,
    List<TankMovementRow> Rows,
    TankMovementSummary Summary
);

/// <summary>
/// Implementing IRequest&lt;TankMovementReportDto&gt; makes MediatR route this query to a handler
/// that must return that report type.
/// </summary>
public record GetTankMovementReportQuery(
    Guid StationId,
    DateOnly? From,
    DateOnly? To,
    Guid? FuelTypeId
) : IRequest<TankMovementReportDto>;
