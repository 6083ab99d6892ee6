using MediatR;

namespace FuelStation.Application.Features.Reports;

/// <summary>
/// Retrieves comprehensive financial report for a specific shareholding cycle.
/// Supports role-based access: Station Managers can only access their own station's reports,
/// while Company Managers can access any station's reports.
/// </summary>
/// <param name="CycleId">The unique identifier of the shareholding cycle</param>
public record GetCycleFinancialReportQuery(Guid CycleId) : IRequest<CycleFinancialReportDto>;
