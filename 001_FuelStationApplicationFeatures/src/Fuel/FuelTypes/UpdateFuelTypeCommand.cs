/*
 * Renames a fuel type. The validator requires a non-empty name of at most 100 characters that no
 * other fuel type uses, and the handler loads the row, stores the trimmed name and saves it.
 */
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
    private readonly IAppDbContext _db;

    /// <summary>
    /// Renames take the uniqueness rule used on create, skipping the fuel type being renamed.
    /// </summary>
    public UpdateFuelTypeCommandValidator(IAppDbContext db)
    {
        _db = db;
        // The three-argument MustAsync exposes cmd.Id. The ft.Id == cmd.Id branch lets a type keep
        // its own name, or change only its surrounding spaces, without failing the check.
        RuleFor(x => x.Name).Cascade(CascadeMode.Stop).NotEmpty().MaximumLength(100)
            .MustAsync((cmd, name, ct) => _db.FuelTypes.AllAsync(ft => ft.Id == cmd.Id || ft.Name != name.Trim(), ct))
            .WithMessage("نوع الوقود هذا موجود مسبقاً");
    }
}

public class UpdateFuelTypeCommandHandler : IRequestHandler<UpdateFuelTypeCommand>
{
    private readonly IAppDbContext _db;
    public UpdateFuelTypeCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(UpdateFuelTypeCommand req, CancellationToken ct)
    {
        // A missing Id throws KeyNotFoundException. The found entity is tracked, so assigning Name
        // is enough for SaveChangesAsync to write the change.
        var ft = await _db.FuelTypes.FindAsync([req.Id], ct)
            ?? throw new KeyNotFoundException($"FuelType {req.Id} غير موجود");
        ft.Name = req.Name.Trim();
        await _db.SaveChangesAsync(ct);
    }
}
