using FuelStation.Application.Common.Exceptions;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Accounting.Cycles;

/// <summary>
/// The result is non-nullable, unlike the result of GetCycleProfitQuery.
/// </summary>
public record GetCyclePreviewQuery(Guid CycleId) : IRequest<CycleProfitPreviewDto>;
