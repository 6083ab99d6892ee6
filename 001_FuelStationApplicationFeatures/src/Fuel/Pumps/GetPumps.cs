/*
 * Lists pumps as PumpDto, sorted by Code and optionally limited to one tank. The projection runs
 * inside the query, so FuelTypeName is read through the pump's tank without loading entities.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
namespace FuelStation.Application.Features.Fuel.Pumps;

public record PumpDto(Guid Id, Guid TankId, string FuelTypeName, string Code);
public record GetPumpsQuery(Guid? TankId = null) : IRequest<List<PumpDto>>;

public class GetPumpsQueryHandler : IRequestHandler<GetPumpsQuery, List<PumpDto>>
{
    private readonly IAppDbContext _db;
    public GetPumpsQueryHandler(IAppDbContext db) => _db = db;

    public Task<List<PumpDto>> Handle(GetPumpsQuery req, CancellationToken ct)
    {
        var q = _db.Pumps.AsQueryable();
        // A null TankId returns every pump.
        if (req.TankId.HasValue) q = q.Where(p => p.TankId == req.TankId.Value);
        return q.OrderBy(p => p.Code)
                .Select(p => new PumpDto(p.Id, p.TankId, p.Tank.FuelType.Name, p.Code))
                .ToListAsync(ct);
    }
}
