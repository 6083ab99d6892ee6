using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

/// <summary>
/// Asks for the extra income recorded against one accounting cycle.
/// </summary>
public record GetAdditionalIncomesQuery(Guid CycleId) : IRequest<List<AdditionalIncomeDto>>;
