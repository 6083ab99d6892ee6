using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Fuel.FuelTypes;

public record UpdateFuelTypeCommand(Guid Id, string Name)
    : IRequest, IRequirePermission
{
    public string RequiredPermission => "Fuel.Manage";
}

public class UpdateFuelTypeCommandValidator : AbstractValidator<UpdateFuelTypeCommand>
{
    /// <summary>
    /// Only emptiness and a 100-character length are checked here; the uniqueness rule used on
    /// create is not applied to renames.
    /// </summary>
    public UpdateFuelTypeCommandValidator() =>
        RuleFor(x => x.Name).NotEmpty().MaximumLength(100);
}

public class UpdateFuelTypeCommandHandler : IRequestHandler<UpdateFuelTypeCommand>
{
    private readonly IAppDbContext _db;
    public UpdateFuelTypeCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(UpdateFuelTypeCommand req, CancellationToken ct)
    {
        // An unknown Id throws KeyNotFoundException rather than silently doing nothing.
        var ft = await _db.FuelTypes.FindAsync([req.Id], ct)
            ?? throw new KeyNotFoundException($"FuelType {req.Id} غير موجود");
        // Trimmed the same way as on create.
        ft.Name = req.Name.Trim();
        await _db.SaveChangesAsync(ct);
    }
}
