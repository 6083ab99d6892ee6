using FuelStation.Application.Common.Interfaces;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Fuel.PumpReadings;

// The sessions of a cycle, as the pump readings screen lists them. ClosingDate is null while a
// session is open, and Closing is then 0.
public record PumpReadingDto(
    Guid Id,
    Guid PumpId,
    string PumpCode,
    string FuelTypeName,
    decimal Opening,
    DateOnly OpeningDate,
    decimal Closing,
    DateOnly? ClosingDate);

/// <summary>
/// Reads every session of the cycle. An unknown or empty cycle gives an empty list, not an error.
/// </summary>
public record GetCyclePumpReadingsQuery(Guid CycleId) : IRequest<List<PumpReadingDto>>, IRequirePermission
{ public string RequiredPermission => "PumpReading.Enter"; }

public class GetCyclePumpReadingsQueryHandler : IRequestHandler<GetCyclePumpReadingsQuery, List<PumpReadingDto>>
{
    private readonly IAppDbContext _db;
    public GetCyclePumpReadingsQueryHandler(IAppDbContext db) => _db = db;

    public Task<List<PumpReadingDto>> Handle(GetCyclePumpReadingsQuery req, CancellationToken ct) =>
        _db.PumpReadings
            .Where(r => r.CycleId == req.CycleId)
            .OrderBy(r => r.Pump.Code).ThenBy(r => r.OpeningDate)
            .Select(r => new PumpReadingDto(
                r.Id, r.PumpId, r.Pump.Code, r.Pump.Tank.FuelType.Name,
                r.Opening, r.OpeningDate, r.Closing, r.ClosingDate))
            .ToListAsync(ct);
}

// Edit of a saved session. A null Closing (the screen sends null for 0) leaves or makes the
// session open; a Closing with its date closes it.
public record UpdatePumpReadingCommand(
    Guid Id,
    decimal Opening,
    DateOnly OpeningDate,
    decimal? Closing,
    DateOnly? ClosingDate) : IRequest, IRequirePermission
{ public string RequiredPermission => "PumpReading.Enter"; }

public class UpdatePumpReadingCommandValidator : AbstractValidator<UpdatePumpReadingCommand>
{
    public UpdatePumpReadingCommandValidator()
    {
        RuleFor(x => x.Opening).GreaterThanOrEqualTo(0).WithMessage("قراءة الفتح لا يمكن أن تكون سالبة");
        // A closing reading must come with its date. A closing date without a closing reading is
        // allowed here, but the handler drops it.
        RuleFor(x => x.ClosingDate).NotNull().When(x => x.Closing.HasValue)
            .WithMessage("يجب إدخال تاريخ الإغلاق");
    }
}

public class UpdatePumpReadingCommandHandler : IRequestHandler<UpdatePumpReadingCommand>
{
    private readonly IAppDbContext _db;
    public UpdatePumpReadingCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(UpdatePumpReadingCommand req, CancellationToken ct)
    {
        var reading = await _db.PumpReadings.FindAsync(new object[] { req.Id }, ct)
            ?? throw new KeyNotFoundException("جلسة العداد غير موجودة.");

        // The check is against the opening sent in this edit, not the stored one. Raising the
        // opening above an existing closing reading is therefore refused too.
        if (req.Closing is decimal closing)
            RecordClosingReadingCommandHandler.EnsureClosingNotBelowOpening(closing, req.Opening);
        else
            // Reopening a closed session is refused while another session of the pump is open.
            await RecordOpeningReadingCommandHandler.EnsureNoOtherOpenSessionAsync(
                _db, reading.PumpId, reading.CycleId, reading.Id, ct);

        reading.Opening = req.Opening;
        reading.OpeningDate = req.OpeningDate;
        // An open session is stored as Closing 0 with no date, which is the shape the list query
        // reports. A ClosingDate sent with a null Closing is discarded.
        reading.Closing = req.Closing ?? 0;
        reading.ClosingDate = req.Closing is null ? null : req.ClosingDate;
        await _db.SaveChangesAsync(ct);
    }
}

public record DeletePumpReadingCommand(Guid Id) : IRequest, IRequirePermission
{ public string RequiredPermission => "PumpReading.Enter"; }

public class DeletePumpReadingCommandHandler : IRequestHandler<DeletePumpReadingCommand>
{
    private readonly IAppDbContext _db;
    public DeletePumpReadingCommandHandler(IAppDbContext db) => _db = db;

    public async Task Handle(DeletePumpReadingCommand req, CancellationToken ct)
    {
        var reading = await _db.PumpReadings.FindAsync(new object[] { req.Id }, ct)
            ?? throw new KeyNotFoundException("جلسة العداد غير موجودة.");
        _db.PumpReadings.Remove(reading);
        await _db.SaveChangesAsync(ct);
    }
}
