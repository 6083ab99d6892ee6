/*
 * Immutable positional record holding one tank movement for reports; only Notes may be null.
 */
using FuelStation.Domain.Enums;
using MediatR;

namespace FuelStation.Application.Features.Reports;

public record TankMovementRow(
    TankMovementType MovementType,
    string MovementLabel,
    DateOnly Date,
    string FuelTypeName,
    decimal Liters,
    string? Notes
);
