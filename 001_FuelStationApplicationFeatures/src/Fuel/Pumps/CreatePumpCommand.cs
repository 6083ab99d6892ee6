/*
 * Creates a pump under a tank and returns the new pump's id. The validator needs a non-empty tank
 * id and a code of at most 50 characters that no stored pump already has, checked against the
 * trimmed input. The handler stores that same trimmed code, so later uniqueness checks compare
 * like with like.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Fuel.Pumps;

public record CreatePumpCommand(Guid TankId, string Code)
    : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "Pump.Manage";
}

public class CreatePumpCommandValidator : AbstractValidator<CreatePumpCommand>
{
    private readonly IAppDbContext _db;
    public CreatePumpCommandValidator(IAppDbContext db)
    {
        _db = db;
        // The Stop cascade ends at the first failed rule, so the database uniqueness query runs
        // only for a present code within length.
        RuleFor(x => x.Code).Cascade(CascadeMode.Stop).NotEmpty().WithMessage("كود المضخّة مطلوب").MaximumLength(50)
            .MustAsync(BeUniqueCode).WithMessage("كود المضخّة موجود مسبقاً");
        RuleFor(x => x.TankId).NotEmpty();
    }
    private Task<bool> BeUniqueCode(string code, CancellationToken ct)
        => _db.Pumps.AllAsync(p => p.Code != code.Trim(), ct);
}

public class CreatePumpCommandHandler : IRequestHandler<CreatePumpCommand, Guid>
{
    private readonly IAppDbContext _db;
    public CreatePumpCommandHandler(IAppDbContext db) => _db = db;
    public async Task<Guid> Handle(CreatePumpCommand req, CancellationToken ct)
    {
        var pump = new Pump { TankId = req.TankId, Code = req.Code.Trim() };
        _db.Pumps.Add(pump);
        await _db.SaveChangesAsync(ct);
        return pump.Id;
    }
}
