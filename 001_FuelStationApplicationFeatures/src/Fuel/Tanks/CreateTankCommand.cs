/*
 * Creates a fuel tank for a station through a MediatR request that names the "Fuel.Manage"
 * permission. The validator rejects a capacity of zero or less, empty station or fuel type ids,
 * and any station that already has a tank for the same fuel type. The handler repeats none of
 * these checks: it builds the tank, saves it and returns its Id.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Fuel.Tanks;

// ═══════════════════════════════════════════════════════
// CreateTank
// ═══════════════════════════════════════════════════════
public record CreateTankCommand(
    Guid StationId,
    Guid FuelTypeId,
    decimal Capacity)
    : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "Fuel.Manage";
}

public class CreateTankCommandValidator : AbstractValidator<CreateTankCommand>
{
    private readonly IAppDbContext _db;

    public CreateTankCommandValidator(IAppDbContext db)
    {
        _db = db;

        RuleFor(x => x.Capacity)
            .GreaterThan(0).WithMessage("السعة يجب أن تكون أكبر من صفر");

        RuleFor(x => x.FuelTypeId)
            .NotEmpty();

        RuleFor(x => x.StationId)
            .NotEmpty();

        // The rule targets the whole command so the uniqueness check can see StationId and
        // FuelTypeId together.
        RuleFor(x => x)
            .MustAsync(BeUniquePerStation)
            .WithMessage("يوجد خزان لهذا النوع من الوقود مسبقاً");
    }

    /// <summary>
    /// AllAsync with the negated match is true only when no tank pairs this station with this fuel
    /// type; an empty Tanks table gives true.
    /// </summary>
    private Task<bool> BeUniquePerStation(
        CreateTankCommand cmd, CancellationToken ct)
        => _db.Tanks.AllAsync(
            t => !(t.StationId == cmd.StationId &&
                   t.FuelTypeId == cmd.FuelTypeId), ct);
}

public class CreateTankCommandHandler
    : IRequestHandler<CreateTankCommand, Guid>
{
    private readonly IAppDbContext _db;

    public CreateTankCommandHandler(IAppDbContext db)
        => _db = db;

    public async Task<Guid> Handle(
        CreateTankCommand req, CancellationToken ct)
    {
        var tank = new Tank
        {
            StationId  = req.StationId,
            FuelTypeId = req.FuelTypeId,
            Capacity   = req.Capacity
        };

        _db.Tanks.Add(tank);
        await _db.SaveChangesAsync(ct);
        // The Id is read after SaveChangesAsync, once the insert has completed.
        return tank.Id;
    }
}
