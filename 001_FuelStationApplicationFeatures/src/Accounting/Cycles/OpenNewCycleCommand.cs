/*
 * Opens an accounting cycle for a station, behind the "Cycle.Manage" permission. The validator
 * rejects an empty station id, a default start date, or a station that already has an open cycle.
 * The handler then inserts the cycle as Open and returns its Id. The one-open-cycle rule lives
 * only in the validator; the handler does not check it.
 */
using FluentValidation;
using MediatR;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Accounting.Cycles;

// الأمر

public record OpenNewCycleCommand(
    Guid StationId,
    CycleType Type,
    DateOnly StartDate
) : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "Cycle.Manage";
}

// التحقق: تاريخ البداية مطلوب، ولا توجد دورة مفتوحة بالفعل لهذه المحطة
public class OpenNewCycleCommandValidator : AbstractValidator<OpenNewCycleCommand>
{
    public OpenNewCycleCommandValidator(IAppDbContext db)
    {
        RuleFor(x => x.StationId).NotEmpty();
        RuleFor(x => x.StartDate).NotEmpty();

        // This rule queries the database: a station with only closed cycles passes, and a single
        // open cycle fails the request.
        RuleFor(x => x)
            .MustAsync(async (cmd, ct) =>
                !await db.AccountingCycles
                    .AnyAsync(c => c.StationId == cmd.StationId && c.Status == CycleStatus.Open, ct))
            .WithMessage("توجد دورة مفتوحة بالفعل لهذه المحطة. أغلقها قبل فتح دورة جديدة.");
    }
}

// المعالج
public class OpenNewCycleCommandHandler : IRequestHandler<OpenNewCycleCommand, Guid>
{
    private readonly IAppDbContext _db;
    public OpenNewCycleCommandHandler(IAppDbContext db) { _db = db; }

    public async Task<Guid> Handle(OpenNewCycleCommand req, CancellationToken ct)
    {
        var cycle = new AccountingCycle
        {
            StationId = req.StationId,
            Type      = req.Type,
            StartDate = req.StartDate,
            Status    = CycleStatus.Open
        };

        _db.AccountingCycles.Add(cycle);
        await _db.SaveChangesAsync(ct);

        // The Id is read after SaveChangesAsync has stored the row.
        return cycle.Id;
    }
}
