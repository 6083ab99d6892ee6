/*
 * Upserts the sell price of one fuel type in one cycle, keyed on that pair: the validator requires
 * a positive price and both ids, and the handler updates the matching row or adds one, returning
 * its id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;

namespace FuelStation.Application.Features.Fuel.FuelPrices;

public record SetFuelPriceCommand(Guid FuelTypeId, Guid CycleId, decimal SellPrice)
    : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "Fuel.Manage";
}

public class SetFuelPriceCommandValidator : AbstractValidator<SetFuelPriceCommand>
{
    public SetFuelPriceCommandValidator()
    {
        // Zero and negative prices are rejected.
        RuleFor(x => x.SellPrice).GreaterThan(0).WithMessage("سعر البيع يجب أن يكون أكبر من صفر");
        RuleFor(x => x.FuelTypeId).NotEmpty();
        RuleFor(x => x.CycleId).NotEmpty();
    }
}

public class SetFuelPriceCommandHandler(IAppDbContext db)
    : IRequestHandler<SetFuelPriceCommand, Guid>
{
    public async Task<Guid> Handle(SetFuelPriceCommand req, CancellationToken ct)
    {
        // Repeated calls for the same pair reach the same row and return the same id instead of
        // adding another.
        var existing = await db.FuelPrices
            .FirstOrDefaultAsync(p => p.FuelTypeId == req.FuelTypeId && p.CycleId == req.CycleId, ct);

        if (existing is not null)
        {
            // The tracked row is updated in place.
            existing.SellPrice = req.SellPrice;
            await db.SaveChangesAsync(ct);
            return existing.Id;
        }

        var price = new FuelPrice
        {
            FuelTypeId = req.FuelTypeId,
            CycleId = req.CycleId,
            SellPrice = req.SellPrice
        };
        db.FuelPrices.Add(price);
        await db.SaveChangesAsync(ct);
        return price.Id;
    }
}
