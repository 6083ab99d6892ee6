/*
 * Records pump meter sessions in two steps: the opening command inserts a PumpReading with no
 * closing date, and the closing command later sets Closing and ClosingDate on the newest open
 * reading for the same pump and cycle. Both commands need the "PumpReading.Enter" permission and
 * validate for a non-negative reading and non-empty ids. Opening is refused while another open
 * reading exists for that pump and cycle. Closing is refused when the closing value is below the
 * opening value. Each handler saves once with SaveChangesAsync.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Fuel.PumpReadings;

// Opening reading: starts a session for a pump in a cycle. Only one open session
// (no closing date yet) per pump and cycle is allowed at a time.
public record RecordOpeningReadingCommand(
    Guid PumpId,
    Guid CycleId,
    decimal Opening,
    DateOnly OpeningDate) : IRequest<Guid>, IRequirePermission
{ public string RequiredPermission => "PumpReading.Enter"; }

public class RecordOpeningReadingCommandValidator
    : AbstractValidator<RecordOpeningReadingCommand>
{
    public RecordOpeningReadingCommandValidator()
    {
        // Zero passes, so a meter starting at 0 is accepted.
        RuleFor(x => x.Opening).GreaterThanOrEqualTo(0).WithMessage("قراءة الفتح لا يمكن أن تكون سالبة");
        RuleFor(x => x.PumpId).NotEmpty();
        RuleFor(x => x.CycleId).NotEmpty();
    }
}

public class RecordOpeningReadingCommandHandler : IRequestHandler<RecordOpeningReadingCommand, Guid>
{
    private readonly IAppDbContext _db;
    public RecordOpeningReadingCommandHandler(IAppDbContext db) => _db = db;

    public async Task<Guid> Handle(RecordOpeningReadingCommand req, CancellationToken ct)
    {
        // Guid.Empty as exceptId skips no real row, so any open reading for this pump and cycle
        // blocks the insert.
        await EnsureNoOtherOpenSessionAsync(_db, req.PumpId, req.CycleId, Guid.Empty, ct);

        var reading = new PumpReading
        {
            PumpId = req.PumpId,
            CycleId = req.CycleId,
            Opening = req.Opening,
            OpeningDate = req.OpeningDate,
            Closing = 0 // placeholder; not valid until ClosingDate is set
        };

        _db.PumpReadings.Add(reading);
        await _db.SaveChangesAsync(ct);
        // Id is read after saving, so any key assigned during the save is returned.
        return reading.Id;
    }

    /// <summary>
    /// exceptId lets a caller leave one reading out of the check; internal so other handlers in
    /// this assembly can reuse it.
    /// </summary>
    internal static async Task EnsureNoOtherOpenSessionAsync(
        IAppDbContext db, Guid pumpId, Guid cycleId, Guid exceptId, CancellationToken ct)
    {
        var alreadyOpen = await db.PumpReadings.AnyAsync(
            r => r.PumpId == pumpId && r.CycleId == cycleId && r.ClosingDate == null && r.Id != exceptId, ct);

        if (alreadyOpen)
            throw new InvalidOperationException(
                "يوجد جلسة مفتوحة لهذه المضخة. أغلق الجلسة الحالية قبل فتح جلسة جديدة.");
    }
}

// Closing reading: update Closing and ClosingDate on the existing open session.
public record RecordClosingReadingCommand(
    Guid PumpId,
    Guid CycleId,
    decimal Closing,
    DateOnly ClosingDate) : IRequest, IRequirePermission
{ public string RequiredPermission => "PumpReading.Enter"; }

public class RecordClosingReadingCommandValidator
    : AbstractValidator<RecordClosingReadingCommand>
{
    public RecordClosingReadingCommandValidator()
    {
        RuleFor(x => x.Closing).GreaterThanOrEqualTo(0);
        RuleFor(x => x.PumpId).NotEmpty();
        RuleFor(x => x.CycleId).NotEmpty();
    }
}

public class RecordClosingReadingCommandHandler : IRequestHandler<RecordClosingReadingCommand>
{
    private readonly IAppDbContext _db;
    public RecordClosingReadingCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(RecordClosingReadingCommand req, CancellationToken ct)
    {
        // If several readings are somehow open, the one with the latest OpeningDate is closed,
        // e.g. openings on the 1st and 3rd close the 3rd; ties have no defined order.
        var reading = await _db.PumpReadings
            .Where(r => r.PumpId == req.PumpId && r.CycleId == req.CycleId && r.ClosingDate == null)
            .OrderByDescending(r => r.OpeningDate)
            .FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException(
                "لا توجد جلسة مفتوحة لهذه المضخة في هذه الدورة");

        // Example: an opening of 1500.25 with a closing of 1500.00 throws, while an equal 1500.25
        // passes as zero volume dispensed.
        EnsureClosingNotBelowOpening(req.Closing, reading.Opening);

        // The reading is tracked from the query above, so changing these fields and saving issues
        // an update rather than an insert.
        reading.Closing = req.Closing;
        reading.ClosingDate = req.ClosingDate;
        await _db.SaveChangesAsync(ct);
    }

    internal static void EnsureClosingNotBelowOpening(decimal closing, decimal opening)
    {
        if (closing < opening)
            throw new InvalidOperationException(
                "قراءة الإغلاق لا يمكن أن تكون أقل من قراءة الفتح");
    }
}
