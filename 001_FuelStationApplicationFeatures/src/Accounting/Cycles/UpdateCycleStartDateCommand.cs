/*
 * Moves an open accounting cycle's start date, gated by the Cycle.Manage permission. The validator
 * checks three things: the date is not in the future, the cycle exists and is open, and the date
 * is not earlier than the end of the station's latest closed cycle. The handler then loads the
 * cycle, sets StartDate and saves, relying on those checks having passed.
 */
using FluentValidation;
using MediatR;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Accounting.Cycles;

// الأمر
public record UpdateCycleStartDateCommand(Guid CycleId, DateOnly NewStartDate) : IRequest, IRequirePermission
{
    public string RequiredPermission => "Cycle.Manage";
}

// التحقق
public class UpdateCycleStartDateCommandValidator : AbstractValidator<UpdateCycleStartDateCommand>
{
    public UpdateCycleStartDateCommandValidator(IAppDbContext db)
    {
        // لا يمكن أن يكون التاريخ الجديد في المستقبل
        RuleFor(x => x.NewStartDate)
            .NotEmpty()
            .Must(d => d <= DateOnly.FromDateTime(DateTime.Today))
            .WithMessage("لا يمكن أن يكون تاريخ بداية الدورة في المستقبل.");

        // الدورة موجودة ومفتوحة فقط
        RuleFor(x => x.CycleId)
            .MustAsync(async (Guid id, CancellationToken ct) =>
                await db.AccountingCycles.AnyAsync(c => c.Id == id && c.Status == CycleStatus.Open, ct))
            .WithMessage("الدورة غير موجودة أو مغلقة بالفعل — لا يمكن تعديل تاريخ بداية دورة مغلقة.");

        // التاريخ الجديد لا يسبق آخر دورة مغلقة
        RuleFor(x => x)
            .MustAsync(async (cmd, ct) =>
            {
                var cycle = await db.AccountingCycles.FindAsync([cmd.CycleId], ct);
                // A missing cycle passes here because the CycleId rule already reports it.
                if (cycle is null) return true;

                var closedCycles = await db.AccountingCycles
                    .Where(c => c.StationId == cycle.StationId && c.Status == CycleStatus.Closed)
                    .ToListAsync(ct);

                // With no closed cycles this yields null and the rule passes.
                var lastClosedEnd = closedCycles.Count > 0
                    ? closedCycles.Max(c => c.EndDate)
                    : null;

                // Equality passes: if the last closed cycle ended on the 30th, a start on the 30th
                // is accepted and the 29th is rejected.
                return lastClosedEnd is null || cmd.NewStartDate >= lastClosedEnd;
            })
            .WithMessage("التاريخ الجديد يسبق تاريخ إغلاق آخر دورة مغلقة لهذه المحطة — يجب ألا يقل عنه.");
    }
}

// المعالج
public class UpdateCycleStartDateCommandHandler : IRequestHandler<UpdateCycleStartDateCommand>
{
    private readonly IAppDbContext _db;
    public UpdateCycleStartDateCommandHandler(IAppDbContext db) { _db = db; }

    public async Task Handle(UpdateCycleStartDateCommand req, CancellationToken ct)
    {
        // FirstAsync throws if the cycle no longer exists.
        var cycle = await _db.AccountingCycles.FirstAsync(c => c.Id == req.CycleId, ct);
        cycle.StartDate = req.NewStartDate;
        await _db.SaveChangesAsync(ct);
    }
}
