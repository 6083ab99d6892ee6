/*
 * Serves read-only MediatR queries over partner accounting data: the partner list with each
 * partner's current share percent, one partner's share history, and a cycle's distributions and
 * transactions. Each handler reads through the injected IAppDbContext, turns entities into DTOs
 * and returns a list, and none of them saves changes.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
namespace FuelStation.Application.Features.Accounting.Partners;
public record PartnerTransactionDto(Guid Id, Guid PartnerId, Guid CycleId, string PartnerName,
    PartnerTransactionType Type, string TypeLabel, decimal Amount, DateOnly Date, string? Notes);

public record GetPartnersQuery : IRequest<List<PartnerDto>>;
public record GetPartnerSharesQuery(Guid PartnerId) : IRequest<List<PartnerShareDto>>;
public record GetPartnerDistributionsQuery(Guid CycleId) : IRequest<List<PartnerDistributionDto>>;
public record GetPartnerTransactionsQuery(Guid CycleId) : IRequest<List<PartnerTransactionDto>>;

public class GetPartnersQueryHandler : IRequestHandler<GetPartnersQuery, List<PartnerDto>>
{
    private readonly IAppDbContext _db;
    public GetPartnersQueryHandler(IAppDbContext db) => _db = db;
    public async Task<List<PartnerDto>> Handle(GetPartnersQuery req, CancellationToken ct)
    {
        // The date comes from the local server clock, and a share counts as current when FromDate
        // <= today and ToDate is null or >= today, with both ends inclusive.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var partners = await _db.Partners.Include(p => p.Shares).OrderBy(p => p.Name).ToListAsync(ct);
        return partners.Select(p => {
            // When several shares cover today, the one with the latest FromDate wins. For example,
            // an open share from ten days ago and another from twenty days ago give the ten-day
            // one. A partner with no covering share reports 0.
            var currentShare = p.Shares.Where(s => s.FromDate <= today && (s.ToDate == null || s.ToDate >= today))
                                       .OrderByDescending(s => s.FromDate).FirstOrDefault();
            return new PartnerDto(p.Id, p.Name, p.Contact, currentShare?.Percent ?? 0);
        }).ToList();
    }
}

public class GetPartnerSharesQueryHandler : IRequestHandler<GetPartnerSharesQuery, List<PartnerShareDto>>
{
    private readonly IAppDbContext _db;
    public GetPartnerSharesQueryHandler(IAppDbContext db) => _db = db;
    public async Task<List<PartnerShareDto>> Handle(GetPartnerSharesQuery req, CancellationToken ct)
        => await _db.PartnerShares.Where(s => s.PartnerId == req.PartnerId)
            .OrderByDescending(s => s.FromDate)
            .Select(s => new PartnerShareDto(s.Id, s.PartnerId, s.Percent, s.FromDate, s.ToDate))
            .ToListAsync(ct);
}

public class GetPartnerDistributionsQueryHandler : IRequestHandler<GetPartnerDistributionsQuery, List<PartnerDistributionDto>>
{
    private readonly IAppDbContext _db;
    public GetPartnerDistributionsQueryHandler(IAppDbContext db) => _db = db;
    public async Task<List<PartnerDistributionDto>> Handle(GetPartnerDistributionsQuery req, CancellationToken ct)
        => (await _db.PartnerDistributions.Where(d => d.CycleId == req.CycleId)
            .Select(d => new PartnerDistributionDto(d.Id, d.CycleId, d.PartnerId, d.PartnerNameSnapshot, d.Percent, d.Amount))
            .ToListAsync(ct)).OrderByDescending(d => d.Amount).ToList();
}

public class GetPartnerTransactionsQueryHandler : IRequestHandler<GetPartnerTransactionsQuery, List<PartnerTransactionDto>>
{
    private readonly IAppDbContext _db;
    public GetPartnerTransactionsQueryHandler(IAppDbContext db) => _db = db;
    public async Task<List<PartnerTransactionDto>> Handle(GetPartnerTransactionsQuery req, CancellationToken ct)
    {
        // Including Partner loads it with each transaction, so Partner.Name can be read after the
        // query has run.
        var txs = await _db.PartnerTransactions.Include(t => t.Partner).Where(t => t.CycleId == req.CycleId)
            .OrderByDescending(t => t.Date).ToListAsync(ct);
        // Deposit gets one fixed label, and every other type gets the second label.
        return txs.Select(t => new PartnerTransactionDto(t.Id, t.PartnerId, t.CycleId, t.Partner.Name, t.Type,
            t.Type == PartnerTransactionType.Deposit ? "إيداع" : "سحب", t.Amount, t.Date, t.Notes)).ToList();
    }
}
