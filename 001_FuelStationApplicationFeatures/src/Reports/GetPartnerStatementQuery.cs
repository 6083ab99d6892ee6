using MediatR;

namespace FuelStation.Application.Features.Reports;

/// <summary>
/// Query to retrieve partner equity and liabilities statement.
/// Shows total capital contributions, FIFO free liters, debits consumed, and remaining balance.
/// </summary>
/// <param name="PartnerId">The partner ID to generate the statement for</param>
/// <param name="StationId">The station ID context (needed for liabilities calculation)</param>
public record GetPartnerStatementQuery(
    Guid PartnerId,
    Guid StationId) : IRequest<PartnerStatementDto>;

/// <summary>
/// Query to retrieve partner statement filtered by date range.
/// Demonstrates that equity is cumulative but liabilities are transactional.
/// </summary>
/// <param name="PartnerId">The partner ID to generate the statement for</param>
/// <param name="StationId">The station ID context (needed for liabilities calculation)</param>
/// <param name="From">Start date for filtering movements by MovementDate</param>
/// <param name="To">End date for filtering movements by MovementDate</param>
public record GetPartnerStatementByDateQuery(
    Guid PartnerId,
    Guid StationId,
    DateOnly From,
    DateOnly To) : IRequest<PartnerStatementDto>;
