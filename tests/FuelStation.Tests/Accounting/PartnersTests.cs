/*
 * Checks partner bookkeeping through StationFixture: a partner's details and dated shares, the
 * refusal to delete a partner that still has shares or transactions, and adding, editing and
 * deleting a partner transaction in the open cycle. Both tests share one StationFixture through
 * IClassFixture, so lookups pick out the ids each test created.
 */
using FuelStation.Application.Features.Accounting.Cycles;
using FuelStation.Application.Features.Accounting.Partners;
using FuelStation.Domain.Enums;
using FuelStation.Tests.Support;

namespace FuelStation.Tests.Accounting;

/// <summary>The partner requests PartnersViewModel sends, and partner transactions as FinancialEntriesViewModel sends them.</summary>
public class PartnersTests : IClassFixture<StationFixture>
{
    private readonly StationFixture _station;
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    public PartnersTests(StationFixture station) => _station = station;

    [Fact]
    public async Task Partner_is_added_given_a_share_listed_with_it_and_deleted_only_once_its_shares_are_gone()
    {
        var id = await _station.Send(new AddPartnerCommand("سالم", "0770"));
        // The 20% share ended a month ago and the 35% share began ten days ago, so 35 is the
        // expected current percent.
        await _station.Send(new SetPartnerShareCommand(id, 20, Today.AddMonths(-2), Today.AddMonths(-1)));
        await _station.Send(new SetPartnerShareCommand(id, 35, Today.AddDays(-10)));
        await _station.Send(new UpdatePartnerCommand(id, "سالم علي", "0771"));

        var partner = (await _station.Send(new GetPartnersQuery())).Single(p => p.Id == id);
        Assert.Equal(("سالم علي", "0771", 35m), (partner.Name, partner.Contact, partner.CurrentPercent));
        var shares = await _station.Send(new GetPartnerSharesQuery(id));
        // Shares are expected newest first.
        Assert.Equal([35m, 20m], shares.Select(s => s.Percent));

        // While shares exist, deletion fails with InvalidOperationException, and its message is
        // expected to include the count, 2. Once both shares are deleted, the partner can be
        // removed.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _station.Send(new DeletePartnerCommand(id)));
        Assert.Contains("2", refused.Message);
        foreach (var share in shares) await _station.Send(new DeletePartnerShareCommand(share.Id));
        await _station.Send(new DeletePartnerCommand(id));
        Assert.DoesNotContain(await _station.Send(new GetPartnersQuery()), p => p.Id == id);
    }

    [Fact]
    public async Task Partner_transactions_are_added_edited_listed_for_the_cycle_and_deleted()
    {
        var cycleId = (await _station.Send(new GetCyclesQuery(_station.StationId))).First(c => c.Status == CycleStatus.Open).Id;
        var partnerId = await _station.Send(new AddPartnerCommand("خالد"));

        var txId = await _station.Send(new AddPartnerTransactionCommand(cycleId, partnerId, PartnerTransactionType.Withdrawal, 500, Today, "سحب نقدي"));
        // The predicate picks out this test's transaction, since the shared fixture may hold other
        // ones for the cycle.
        var tx = Assert.Single(await _station.Send(new GetPartnerTransactionsQuery(cycleId)), t => t.Id == txId);
        Assert.Equal(("خالد", PartnerTransactionType.Withdrawal, "سحب", 500m, "سحب نقدي"), (tx.PartnerName, tx.Type, tx.TypeLabel, tx.Amount, tx.Notes));
        // A partner with a transaction cannot be deleted either, even though it has no shares.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _station.Send(new DeletePartnerCommand(partnerId)));

        // The null note replaces the earlier text, and TypeLabel follows the new type.
        await _station.Send(new UpdatePartnerTransactionCommand(txId, partnerId, PartnerTransactionType.Deposit, 750, Today.AddDays(-1), null));
        tx = Assert.Single(await _station.Send(new GetPartnerTransactionsQuery(cycleId)), t => t.Id == txId);
        Assert.Equal((PartnerTransactionType.Deposit, "إيداع", 750m, Today.AddDays(-1), (string?)null), (tx.Type, tx.TypeLabel, tx.Amount, tx.Date, tx.Notes));

        await _station.Send(new DeletePartnerTransactionCommand(txId));
        Assert.DoesNotContain(await _station.Send(new GetPartnerTransactionsQuery(cycleId)), t => t.Id == txId);
    }
}
