namespace FuelStation.Application.Features.Accounting.Cycles;

/// <summary>
/// One row per partner with planned profit distribution for a cycle.
/// Read-only projection.
/// </summary>
public record PartnerSharePreviewDto(Guid PartnerId, string PartnerName, decimal Percent, decimal Amount);
