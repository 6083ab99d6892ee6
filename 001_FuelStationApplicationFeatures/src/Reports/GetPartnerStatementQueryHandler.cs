/*
 * Builds a partner's complete account statement at one station, with no date range. Cycle profit
 * shares, deposits and withdrawals are merged into one ledger and sorted by date. Each row carries
 * a running balance that starts from zero, and a closing-balance row dated today is appended.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Reports;

public class GetPartnerStatementQueryHandler
    : IRequestHandler<GetPartnerStatementQuery, PartnerStatementDto>
{
    private readonly IAppDbContext _db;
    public GetPartnerStatementQueryHandler(IAppDbContext db) => _db = db;

    public async Task<PartnerStatementDto> Handle(GetPartnerStatementQuery req, CancellationToken ct)
    {
        // FirstAsync throws if the station or partner id has no match, so the request fails rather
        // than returning an empty statement.
        var station = await _db.Stations.FirstAsync(s => s.Id == req.StationId, ct);
        var partner = await _db.Partners.FirstAsync(p => p.Id == req.PartnerId, ct);

        var distributions = await _db.PartnerDistributions
            .Where(d => d.PartnerId == req.PartnerId && d.Cycle.StationId == req.StationId)
            .Include(d => d.Cycle)
            .ToListAsync(ct);

        var transactions = await _db.PartnerTransactions
            .Where(t => t.PartnerId == req.PartnerId && t.Cycle.StationId == req.StationId)
            .ToListAsync(ct);

        var raw = new List<(DateOnly date, int order, PartnerLedgerEntry entry)>();

        foreach (var dist in distributions)
        {
            var cycle = dist.Cycle;
            // An open cycle with no EndDate gets today's date, so its profit sorts among the
            // latest rows.
            var date = cycle.EndDate ?? DateOnly.FromDateTime(DateTime.Today);
            raw.Add((date, 0, new PartnerLedgerEntry(
                date,
                $"ربح دورة {cycle.StartDate:MM/yyyy} — {date:MM/yyyy}  ({dist.Percent:N1}%)",
                0m, dist.Amount, 0m, LedgerRowType.Profit)));
        }

        foreach (var tx in transactions)
        {
            var isDeposit = tx.Type == PartnerTransactionType.Deposit;
            var desc = isDeposit
                ? (string.IsNullOrWhiteSpace(tx.Notes) ? "إيداع" : $"إيداع — {tx.Notes}")
                : (string.IsNullOrWhiteSpace(tx.Notes) ? "سحب" : $"سحب — {tx.Notes}");
            // Order key 1 sorts transactions after same-day profit rows (key 0). Withdrawals go to
            // Debit and deposits to Credit.
            raw.Add((tx.Date, 1, new PartnerLedgerEntry(
                tx.Date, desc,
                isDeposit ? 0m : tx.Amount,
                isDeposit ? tx.Amount : 0m,
                0m,
                isDeposit ? LedgerRowType.Deposit : LedgerRowType.Withdrawal)));
        }

        // The sort is stable, so ties on date and order key keep their load order.
        var ordered = raw.OrderBy(e => e.date).ThenBy(e => e.order).ToList();
        var entries = new List<PartnerLedgerEntry>();
        // The balance starts at zero because every entry is included. For example, a deposit of
        // 500 followed by a withdrawal of 200 gives rows showing 500 and then 300.
        var running = 0m;

        foreach (var (_, _, entry) in ordered)
        {
            running += entry.Credit - entry.Debit;
            entries.Add(entry with { Balance = running });
        }

        entries.Add(new PartnerLedgerEntry(
            DateOnly.FromDateTime(DateTime.Today),
            "الرصيد الختامي", 0m, 0m, running, LedgerRowType.ClosingBalance));

        // From and To are null because no range was applied. The final running total appears both
        // as the closing row and as the statement's balance.
        return new PartnerStatementDto(
            new StationHeaderDto(station.Name, station.Currency),
            partner.Name, partner.Contact, entries, running,
            null, null);
    }
}
