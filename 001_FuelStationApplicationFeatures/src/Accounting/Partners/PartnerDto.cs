/*
 * Read-only shapes for partners, their dated ownership shares and their per-cycle distribution
 * amounts.
 */
using FuelStation.Domain.Entities;

namespace FuelStation.Application.Features.Accounting.Partners;

public record PartnerDto(Guid Id, string Name, string? Contact, decimal CurrentPercent);

public record PartnerShareDto(Guid Id, Guid PartnerId, decimal Percent, DateOnly FromDate, DateOnly? ToDate);

/// <summary>
/// Carries a nullable partner name alongside PartnerId as a separate field.
/// </summary>
public record PartnerDistributionDto(
    Guid    Id,
    Guid    CycleId,
    Guid    PartnerId,
    string? PartnerNameSnapshot,
    decimal Percent,
    decimal Amount);
