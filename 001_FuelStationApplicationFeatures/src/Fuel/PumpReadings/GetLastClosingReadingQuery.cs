/*
 * Returns the highest Closing value among a pump's readings that have a ClosingDate set, or zero
 * if the pump has none.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Fuel.PumpReadings;

// ── Query ────────────────────────────────────────────────────
public record GetLastClosingReadingQuery(Guid PumpId) : IRequest<decimal>;

// ── Handler ──────────────────────────────────────────────────
public class GetLastClosingReadingQueryHandler
    : IRequestHandler<GetLastClosingReadingQuery, decimal>
{
    private readonly IAppDbContext _db;
    public GetLastClosingReadingQueryHandler(IAppDbContext db) => _db = db;

    public async Task<decimal> Handle(
        GetLastClosingReadingQuery req, CancellationToken ct)
    {
        // جلب أعلى Closing من الورديات المقفولة
        // هيرجع 0 لو معندهاش أي وردية مقفولة بعد
        var readings = await _db.PumpReadings
            .Where(r => r.PumpId == req.PumpId
                     && r.ClosingDate != null)
            .Select(r => r.Closing)
            .ToListAsync(ct);

        // Max runs in memory over every loaded value, and the Count check is needed because Max
        // throws on an empty list. For example, closings 1200, 1350 and 1310 return 1350
        // regardless of their order.
        return readings.Count > 0 ? readings.Max() : 0m;
    }
}
