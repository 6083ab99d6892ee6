/*
 * Creates a fuel type from a name. The validator rejects a name that is empty, longer than 100
 * characters, or already used, and the handler stores the trimmed name and returns the new
 * entity's Id.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Domain.Entities;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Fuel.FuelTypes;

public record CreateFuelTypeCommand(string Name)
    : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "Fuel.Manage";
}

public class CreateFuelTypeCommandValidator : AbstractValidator<CreateFuelTypeCommand>
{
    private readonly IAppDbContext _db;
    public CreateFuelTypeCommandValidator(IAppDbContext db)
    {
        _db = db;
        // Cascade Stop ends the chain at the first failing rule, so the uniqueness query against
        // the database never runs for an empty or over-long name.
        RuleFor(x => x.Name).Cascade(CascadeMode.Stop)
            .NotEmpty().WithMessage("اسم نوع الوقود مطلوب")
            .MaximumLength(100)
            .MustAsync(BeUniqueName).WithMessage("نوع الوقود هذا موجود مسبقاً");
    }

    /// <summary>
    /// Passes only when no stored name equals the trimmed input; for example, " Diesel " is
    /// rejected when "Diesel" exists.
    /// </summary>
    private Task<bool> BeUniqueName(string name, CancellationToken ct) =>
        _db.FuelTypes.AllAsync(ft => ft.Name != name.Trim(), ct);
}

public class CreateFuelTypeCommandHandler
    : IRequestHandler<CreateFuelTypeCommand, Guid>
{
    private readonly IAppDbContext _db;
    public CreateFuelTypeCommandHandler(IAppDbContext db) => _db = db;

    public async Task<Guid> Handle(CreateFuelTypeCommand req, CancellationToken ct)
    {
        // The stored name is trimmed the same way the uniqueness check trimmed it, so what is
        // saved is the value that was tested.
        var ft = new FuelType { Name = req.Name.Trim() };
        _db.FuelTypes.Add(ft);
        await _db.SaveChangesAsync(ct);
        return ft.Id;
    }
}
