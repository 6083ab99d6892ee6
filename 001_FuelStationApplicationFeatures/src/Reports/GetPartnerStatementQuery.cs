using MediatR;

namespace FuelStation.Application.Features.Reports;

/// <summary>
/// Query to retrieve a partner's account statement.
/// Shows profit shares, deposits and withdrawals in date order with a running balance.
/// </summary>
/// <param name="PartnerId">The partner ID to generate the statement for</param>
/// <param name="StationId">The station whose cycles the statement covers</param>
public record GetPartnerStatementQuery(
    Guid PartnerId,
    Guid StationId) : IRequest<PartnerStatementDto>;

/// <summary>
/// Query to retrieve partner statement filtered by date range.
/// Opens with the balance of everything before From.
/// </summary>
/// <param name="PartnerId">The partner ID to generate the statement for</param>
/// <param name="StationId">The station whose cycles the statement covers</param>
/// <param name="From">Start date for filtering movements by their date</param>
/// <param name="To">End date for filtering movements by their date</param>
public record GetPartnerStatementByDateQuery(
    Guid PartnerId,
    Guid StationId,
    DateOnly From,
    DateOnly To) : IRequest<PartnerStatementDto>;
