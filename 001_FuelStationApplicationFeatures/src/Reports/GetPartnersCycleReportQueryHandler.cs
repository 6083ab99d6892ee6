/*
 * Builds a partner settlement report for one accounting cycle of one station. It loads the
 * station, the cycle, every partner with their shares, and the station's partner distributions and
 * transactions, then works per partner in memory. For each partner it carries a balance forward
 * from earlier cycles and adds this cycle's profit and deposits, less its withdrawals. Rows are
 * sorted by percent, and column totals are summed from the finished rows.
 */
using FuelStation.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.Reports;

public class GetPartnersCycleReportQueryHandler : IRequestHandler<GetPartnersCycleReportQuery, PartnersCycleReportDto>
{
    private readonly IAppDbContext _db;
    public GetPartnersCycleReportQueryHandler(IAppDbContext db) { _db = db; }

    public async Task<PartnersCycleReportDto> Handle(GetPartnersCycleReportQuery req, CancellationToken ct)
    {
        // FirstAsync throws when no row matches, so an unknown station or cycle id fails the query
        // instead of giving an empty report.
        var station = await _db.Stations.FirstAsync(s => s.Id == req.StationId, ct);
        var cycle = await _db.AccountingCycles.FirstAsync(c => c.Id == req.CycleId, ct);
        // An open cycle (no EndDate) is treated as running up to today.
        var cycleEnd = cycle.EndDate ?? DateOnly.FromDateTime(DateTime.Today);

        // Partners are not filtered by station, so every partner gets a row, with zeros where it
        // has no activity here.
        var partners = await _db.Partners.Include(p => p.Shares).ToListAsync(ct);
        var allDist = await _db.PartnerDistributions.Where(d => d.Cycle.StationId == req.StationId).Include(d => d.Cycle).ToListAsync(ct);
        var allTx = await _db.PartnerTransactions.Where(t => t.Cycle.StationId == req.StationId).Include(t => t.Cycle).ToListAsync(ct);

        // A distribution or transaction counts as earlier when its cycle, another one, ended on or
        // before the day this one started (closing ends a cycle today and the next one opens today).
        bool Earlier(Domain.Entities.AccountingCycle other) =>
            other.Id != cycle.Id && (other.EndDate ?? DateOnly.FromDateTime(DateTime.Today)) <= cycle.StartDate;

        var rows = new List<PartnerCycleRow>();
        foreach (var partner in partners)
        {
            var prev = allDist.Where(d => d.PartnerId == partner.Id && Earlier(d.Cycle)).ToList();
            var prevTx = allTx.Where(t => t.PartnerId == partner.Id && Earlier(t.Cycle)).ToList();
            // Here every transaction type other than Deposit subtracts, while the current cycle
            // below subtracts only Withdrawal.
            var previousBalance = prev.Sum(d => d.Amount)
                + prevTx.Sum(t => t.Type == Domain.Enums.PartnerTransactionType.Deposit ? t.Amount : -t.Amount);

            var currentDist = allDist.FirstOrDefault(d => d.PartnerId == partner.Id && d.CycleId == cycle.Id);
            var profit = currentDist?.Amount ?? 0m;
            // A stored distribution percent wins; otherwise the share overlapping the cycle with
            // the latest FromDate is used, else 0.
            var percent = currentDist?.Percent
                ?? partner.Shares.Where(s => s.FromDate <= cycleEnd && (s.ToDate == null || s.ToDate >= cycle.StartDate))
                                  .OrderByDescending(s => s.FromDate).FirstOrDefault()?.Percent
                ?? 0m;

            var txs = allTx.Where(t => t.PartnerId == partner.Id && t.CycleId == cycle.Id).ToList();
            var deposits = txs.Where(t => t.Type == Domain.Enums.PartnerTransactionType.Deposit).Sum(t => t.Amount);
            var withdrawals = txs.Where(t => t.Type == Domain.Enums.PartnerTransactionType.Withdrawal).Sum(t => t.Amount);
            // Example: previous 1000, profit 500, deposits 200, withdrawals 300 give a final
            // balance of 1400.
            var final = previousBalance + profit + deposits - withdrawals;

            rows.Add(new PartnerCycleRow(partner.Name, percent, profit, deposits, withdrawals, previousBalance, final));
        }
        // Sorting comes before the totals, but it does not change the sums.
        rows = rows.OrderByDescending(r => r.Percent).ToList();

        return new PartnersCycleReportDto(new StationHeaderDto(station.Name, station.Currency), cycle.Id, cycle.StartDate, cycleEnd, cycle.Type, rows,
            TotalPercent: rows.Sum(r => r.Percent),
            TotalCycleProfit: rows.Sum(r => r.CycleProfit),
            TotalDeposits: rows.Sum(r => r.Deposits),
            TotalWithdrawals: rows.Sum(r => r.Withdrawals),
            TotalPreviousBalance: rows.Sum(r => r.PreviousBalance),
            TotalFinalBalance: rows.Sum(r => r.FinalBalance));
    }
}
