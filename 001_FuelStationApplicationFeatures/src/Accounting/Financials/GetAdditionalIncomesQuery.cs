using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

/// <summary>
/// Asks for the extra income recorded against one pay cycle.
/// </summary>
public record GetAdditionalIncomesQuery(Guid CycleId) : IRequest<List<AdditionalIncomeDto>>;
