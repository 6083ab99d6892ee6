/*
 * Lists all mobile users ordered by username, each with the name of its linked partner. The
 * partner name comes from an in-memory map of all partners that is loaded before the users.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace FuelStation.Application.Features.MobileUsers;

public record MobileUserDto(Guid Id, string Username, string DisplayName, bool IsActive, Guid? PartnerId, string PartnerName, DateTime CreatedAt);
public record GetMobileUsersQuery() : IRequest<List<MobileUserDto>>;

public class GetMobileUsersQueryHandler : IRequestHandler<GetMobileUsersQuery, List<MobileUserDto>>
{
    private readonly IAppDbContext _db;
    public GetMobileUsersQueryHandler(IAppDbContext db) { _db = db; }

    public async Task<List<MobileUserDto>> Handle(GetMobileUsersQuery req, CancellationToken ct)
    {
        // Loading every partner once gives an id-to-name lookup, so the query does not fetch the
        // partner separately for each user.
        var partnerNames = await _db.Partners.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Users are loaded before the Select, so the lookup runs in memory. A user with no partner
        // gets a dash, and a partner id that is not in the map gets fixed placeholder text.
        return (await _db.MobileUsers.AsNoTracking().OrderBy(u => u.Username).ToListAsync(ct))
            .Select(u => new MobileUserDto(
                u.Id, u.Username, u.DisplayName, u.IsActive, u.PartnerId,
                u.PartnerId is null ? "—" : partnerNames.GetValueOrDefault(u.PartnerId.Value, "شريك محذوف"),
                u.CreatedAt))
            .ToList();
    }
}
