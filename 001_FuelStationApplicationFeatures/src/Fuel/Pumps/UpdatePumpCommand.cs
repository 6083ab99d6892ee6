/*
 * Changes an existing pump's code. Validation repeats the creation checks but lets the pump keep
 * its own code by skipping the row with the same id. It does not check that the id exists; the
 * handler does, throwing KeyNotFoundException when no pump has it, then saves the trimmed code.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using MediatR;

namespace FuelStation.Application.Features.Fuel.Pumps;

public record UpdatePumpCommand(Guid Id, string Code)
    : IRequest, IRequirePermission
{
    public string RequiredPermission => "Pump.Manage";
}

public class UpdatePumpCommandValidator : AbstractValidator<UpdatePumpCommand>
{
    private readonly IAppDbContext _db;
    public UpdatePumpCommandValidator(IAppDbContext db)
    {
        _db = db;
        // Presence, at most 50 characters, and the trimmed code unique among the other pumps, as
        // on creation.
        RuleFor(x => x.Code).Cascade(CascadeMode.Stop).NotEmpty().MaximumLength(50)
            .MustAsync((cmd, code, ct) => _db.Pumps.AllAsync(p => p.Id == cmd.Id || p.Code != code.Trim(), ct))
            .WithMessage("كود المضخّة موجود مسبقاً");
    }
}

public class UpdatePumpCommandHandler : IRequestHandler<UpdatePumpCommand>
{
    private readonly IAppDbContext _db;
    public UpdatePumpCommandHandler(IAppDbContext db) => _db = db;
    public async Task Handle(UpdatePumpCommand req, CancellationToken ct)
    {
        // The pump returned here is tracked, so setting Code below is what SaveChangesAsync
        // writes.
        var pump = await _db.Pumps.FindAsync([req.Id], ct)
            ?? throw new KeyNotFoundException($"Pump {req.Id} غير موجود");
        pump.Code = req.Code.Trim();
        await _db.SaveChangesAsync(ct);
    }
}
