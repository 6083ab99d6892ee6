/*
 * Changes only a tank's capacity. Its station, fuel type and stock stay as they are, and the
 * request names the "Fuel.Manage" permission.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using MediatR;

namespace FuelStation.Application.Features.Fuel.Tanks;

public record UpdateTankCommand(
    Guid Id,
    decimal Capacity) : IRequest, IRequirePermission
{
    public string RequiredPermission => "Fuel.Manage";
}

public class UpdateTankCommandValidator : AbstractValidator<UpdateTankCommand>
{
    public UpdateTankCommandValidator()
    {
        // Capacity is the only rule, so an empty Id reaches the handler and fails there as not
        // found.
        RuleFor(x => x.Capacity)
            .GreaterThan(0).WithMessage("السعة يجب أن تكون أكبر من صفر");
    }
}

public class UpdateTankCommandHandler : IRequestHandler<UpdateTankCommand>
{
    private readonly IAppDbContext _db;

    public UpdateTankCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(UpdateTankCommand req, CancellationToken ct)
    {
        // FindAsync looks up the primary key, checking entities already tracked by the context
        // before querying. A missing tank throws KeyNotFoundException.
        var tank = await _db.Tanks.FindAsync([req.Id], ct)
            ?? throw new KeyNotFoundException($"Tank {req.Id} غير موجود");

        tank.Capacity = req.Capacity;
        await _db.SaveChangesAsync(ct);
    }
}
