/*
 * Creates a free-liters record for a fuel type within an accounting cycle and returns the new
 * record's Id. The validator rejects negative Liters or LumpValue and empty FuelTypeId or CycleId.
 * The handler copies the command's fields onto a new entity, adds it and saves.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Fuel.FreeLiters;

public record RecordFreeLitersCommand(
    Guid FuelTypeId,
    Guid CycleId,
    decimal Liters,
    decimal LumpValue = 0,
    string Reason = "") : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "FreeLiters.Manage";
}

public class RecordFreeLitersCommandValidator : AbstractValidator<RecordFreeLitersCommand>
{
    public RecordFreeLitersCommandValidator()
    {
        // Zero passes, so an entry with 0 liters and, say, a LumpValue of 50 is accepted.
        RuleFor(x => x.Liters).GreaterThanOrEqualTo(0).WithMessage("عدد اللترات لا يمكن أن يكون سالباً");
        RuleFor(x => x.LumpValue).GreaterThanOrEqualTo(0);
        // NotEmpty on a Guid rejects Guid.Empty, so both ids must be set explicitly.
        RuleFor(x => x.FuelTypeId).NotEmpty();
        RuleFor(x => x.CycleId).NotEmpty();
    }
}

public class RecordFreeLitersCommandHandler : IRequestHandler<RecordFreeLitersCommand, Guid>
{
    private readonly IAppDbContext _db;

    public RecordFreeLitersCommandHandler(IAppDbContext db) => _db = db;

    public async Task<Guid> Handle(RecordFreeLitersCommand req, CancellationToken ct)
    {
        var record = new FuelStation.Domain.Entities.FreeLiters
        {
            FuelTypeId = req.FuelTypeId,
            CycleId    = req.CycleId,
            Liters     = req.Liters,
            LumpValue  = req.LumpValue,
            Reason     = req.Reason,
        };

        _db.FreeLiters.Add(record);
        await _db.SaveChangesAsync(ct);
        // The Id is read only after saving and is returned without reloading the entity.
        return record.Id;
    }
}
