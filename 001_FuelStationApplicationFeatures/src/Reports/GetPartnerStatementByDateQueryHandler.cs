/*
 * Builds a dated account statement for one partner at one station. Profit shares from cycle
 * distributions, deposits and withdrawals all become ledger rows sorted by date. Every row dated
 * before From is folded into an opening-balance row, rows from From to To inclusive carry a
 * running balance, and a closing-balance row dated To is appended. Both the row list and the final
 * balance are returned in the statement.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Reports;

public class GetPartnerStatementByDateQueryHandler
    : IRequestHandler<GetPartnerStatementByDateQuery, PartnerStatementDto>
{
    private readonly IAppDbContext _db;
    public GetPartnerStatementByDateQueryHandler(IAppDbContext db) => _db = db;

    public async Task<PartnerStatementDto> Handle(GetPartnerStatementByDateQuery req, CancellationToken ct)
    {
        // FirstAsync throws if either id has no match, so an unknown station or partner fails the
        // request instead of producing an empty statement.
        var station = await _db.Stations.FirstAsync(s => s.Id == req.StationId, ct);
        var partner = await _db.Partners.FirstAsync(p => p.Id == req.PartnerId, ct);

        var distributions = await _db.PartnerDistributions
            .Where(d => d.PartnerId == req.PartnerId && d.Cycle.StationId == req.StationId)
            .Include(d => d.Cycle)
            .ToListAsync(ct);

        var transactions = await _db.PartnerTransactions
            .Where(t => t.PartnerId == req.PartnerId && t.Cycle.StationId == req.StationId)
            .ToListAsync(ct);

        // Build all raw entries first (before date filter) to compute opening balance
        var allRaw = new List<(DateOnly date, int order, PartnerLedgerEntry entry)>();

        foreach (var dist in distributions)
        {
            var cycle = dist.Cycle;
            // A cycle with no EndDate is still open, so its profit is dated today. Whether that
            // row lands in the opening balance, inside the range or beyond To therefore depends on
            // the current date.
            var date = cycle.EndDate ?? DateOnly.FromDateTime(DateTime.Today);
            allRaw.Add((date, 0, new PartnerLedgerEntry(date,
                $"ربح دورة {cycle.StartDate:MM/yyyy} — {date:MM/yyyy}  ({dist.Percent:N1}%)",
                0m, dist.Amount, 0m, LedgerRowType.Profit)));
        }

        foreach (var tx in transactions)
        {
            var isDeposit = tx.Type == PartnerTransactionType.Deposit;
            var desc = isDeposit
                ? (string.IsNullOrWhiteSpace(tx.Notes) ? "إيداع" : $"إيداع — {tx.Notes}")
                : (string.IsNullOrWhiteSpace(tx.Notes) ? "سحب" : $"سحب — {tx.Notes}");
            // Order key 1 places transactions after profit rows (key 0) on the same date.
            // Withdrawals are recorded as Debit and deposits as Credit, so both profit and
            // deposits raise the balance.
            allRaw.Add((tx.Date, 1, new PartnerLedgerEntry(tx.Date, desc,
                isDeposit ? 0m : tx.Amount,
                isDeposit ? tx.Amount : 0m,
                0m,
                isDeposit ? LedgerRowType.Deposit : LedgerRowType.Withdrawal)));
        }

        // OrderBy is stable, so rows that share both date and order key keep the order in which
        // they were loaded.
        var allOrdered = allRaw.OrderBy(e => e.date).ThenBy(e => e.order).ToList();

        // Opening balance: sum of entries before From date
        var openingBalance = allOrdered
            .Where(e => e.date < req.From)
            .Sum(e => e.entry.Credit - e.entry.Debit);

        // Build filtered ledger
        var entries = new List<PartnerLedgerEntry>
        {
            new(req.From, "رصيد سابق", 0m, 0m, openingBalance, LedgerRowType.OpeningBalance)
        };

        // Example: a profit of 1000 and a withdrawal of 300, both dated before From, give an
        // opening balance of 700. A deposit of 200 inside the range then shows 900, which is also
        // the closing balance. Rows dated after To are never counted.
        var running = openingBalance;
        foreach (var (_, _, entry) in allOrdered.Where(e => e.date >= req.From && e.date <= req.To))
        {
            running += entry.Credit - entry.Debit;
            // Raw entries are created with Balance 0. The with expression copies each one with the
            // running total filled in.
            entries.Add(entry with { Balance = running });
        }

        // If From is later than To, no rows pass the filter and the closing balance equals the
        // opening balance.
        entries.Add(new PartnerLedgerEntry(req.To, "الرصيد الختامي", 0m, 0m, running, LedgerRowType.ClosingBalance));

        return new PartnerStatementDto(
            new StationHeaderDto(station.Name, station.Currency),
            partner.Name, partner.Contact, entries, running,
            req.From, req.To);
    }
}
