/*
 * Drives the admin screens' requests against a live station. It covers desktop user accounts and
 * their role permissions, mobile users with hashed passwords, replacing a role's permission links,
 * and the plugin loader with its publisher trust list. Requests go through _station.Send. Results
 * are checked through the matching queries, the current-user service, or direct reads of the
 * database and the trust file. SignInAsync switches the signed-in user for the whole station, so
 * the order of sign-ins inside a test decides whose account the following requests run under.
 */
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.MobileUsers;
using FuelStation.Application.Features.Users;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Identity;
using FuelStation.Infrastructure.Modules;
using FuelStation.Infrastructure.Persistence;
using FuelStation.Shared.Plugins;
using FuelStation.Tests.Support;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace FuelStation.Tests.Admin;

/// <summary>The admin screens' jobs; each test gets a fresh station because some sign in as another user.</summary>
public class AdminJobsTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new test class instance per test, so each test owns this fixture, which
    /// InitializeAsync starts and DisposeAsync tears down.
    /// </summary>
    private readonly StationFixture _station = new();

    public Task InitializeAsync() => _station.InitializeAsync();
    public Task DisposeAsync() => _station.DisposeAsync();

    [Fact]
    public async Task Users_create_sign_in_with_role_permissions_update_reset_password_delete_but_not_the_admin()
    {
        var id = await _station.Send(new CreateUserCommand("viewer1", "مشاهد", "viewer1@fuelstation.local", "Viewer#Pass1", DbSeeder.RolePartnerViewer));
        Assert.True(await _station.SignInAsync("viewer1", "Viewer#Pass1"));
        // The current-user service reflects the last successful sign-in, so these checks read the
        // viewer's permissions as granted through the partner viewer role.
        var user = _station.Services.GetRequiredService<ICurrentUserService>();
        Assert.True(user.HasPermission("Report.View"));
        Assert.False(user.HasPermission("User.Manage"));

        // Signing back in as the admin makes the following reset, update and delete requests run
        // under the admin account instead of the viewer's.
        Assert.True(await _station.SignInAsync(StationFixture.AdminEmail, StationFixture.AdminPassword));
        // A too-short password is refused with InvalidOperationException rather than a validation
        // error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _station.Send(new ResetUserPasswordCommand(id, "short")));
        await _station.Send(new ResetUserPasswordCommand(id, "Fresh#Pass2"));
        // After the reset only the new password signs in. Each sign-in attempt replaces the
        // current user, which is why the admin signs in again below.
        Assert.False(await _station.SignInAsync("viewer1", "Viewer#Pass1"));
        Assert.True(await _station.SignInAsync("viewer1", "Fresh#Pass2"));

        Assert.True(await _station.SignInAsync(StationFixture.AdminEmail, StationFixture.AdminPassword));
        await _station.Send(new UpdateUserCommand(id, "مشغّل", "op1@fuelstation.local", false, DbSeeder.RoleStationOperator));
        var row = (await _station.Send(new GetUsersQuery())).Single(u => u.Id == id);
        Assert.Equal(("مشغّل", "op1@fuelstation.local", false), (row.FullName, row.Email, row.IsActive));
        Assert.Equal([DbSeeder.RoleStationOperator], row.Roles);
        // The update set IsActive to false, so the correct password no longer signs the user in.
        Assert.False(await _station.SignInAsync("viewer1", "Fresh#Pass2"));

        await _station.Send(new DeleteUserCommand(id));
        var adminId = (await _station.Send(new GetUsersQuery())).Single(u => u.UserName == StationFixture.AdminEmail).Id;
        // Deleting the admin account is refused. The list then holds only the admin, which proves
        // the viewer was removed and the admin survived.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _station.Send(new DeleteUserCommand(adminId)));
        Assert.Equal([adminId], (await _station.Send(new GetUsersQuery())).Select(u => u.Id));
    }

    [Fact]
    public async Task Mobile_users_are_stored_hashed_updated_reset_deleted_and_a_duplicate_name_is_refused()
    {
        // Surrounding spaces are trimmed: the row reads back as ali, and a second ali counts as a
        // duplicate.
        var id = await _station.Send(new CreateMobileUserCommand(" ali ", "علي", "secret1"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _station.Send(new CreateMobileUserCommand("ali", "آخر", "secret2")));
        Assert.Equal(PasswordVerificationResult.Success, await Verify("secret1"));

        await _station.Send(new UpdateMobileUserCommand(id, "علي حسن", false));
        var row = Assert.Single(await _station.Send(new GetMobileUsersQuery()));
        Assert.Equal(("ali", "علي حسن", false), (row.Username, row.DisplayName, row.IsActive));

        await _station.Send(new ResetMobileUserPasswordCommand(id, "secret3"));
        Assert.Equal(PasswordVerificationResult.Failed, await Verify("secret1"));
        Assert.Equal(PasswordVerificationResult.Success, await Verify("secret3"));

        await _station.Send(new DeleteMobileUserCommand(id));
        Assert.Empty(await _station.Send(new GetMobileUsersQuery()));

        // Reads the only mobile user row and checks that the stored hash is not the plain
        // password. It then verifies the password with ASP.NET Core's PasswordHasher, so the
        // stored hash must be in a format that hasher accepts.
        async Task<PasswordVerificationResult> Verify(string password)
        {
            var u = await _station.Db(db => db.MobileUsers.SingleAsync());
            Assert.NotEqual(password, u.PasswordHash);
            return new PasswordHasher<MobileUser>().VerifyHashedPassword(u, u.PasswordHash, password);
        }
    }

    [Fact]
    public async Task Saving_a_roles_permissions_replaces_them_for_its_users()
    {
        var userId = await _station.Send(new CreateUserCommand("viewer2", "مشاهد", "viewer2@fuelstation.local", "Viewer#Pass1", DbSeeder.RolePartnerViewer));
        var role = (await _station.Send(new GetRolesQuery())).Single(r => r.Name == DbSeeder.RolePartnerViewer);
        // The seeded partner viewer role starts with exactly these two codes; Order makes the
        // check independent of storage order.
        Assert.Equal(["Partner.ViewProfits", "Report.View"], role.Permissions.Order());

        // RolesViewModel.SaveRolePermissionsAsync: drop the role's links, add one per checked code.
        using (var scope = _station.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<IAppDbContext>();
            var found = await scope.ServiceProvider.GetRequiredService<RoleManager<AppRole>>().FindByIdAsync(role.Id.ToString());
            db.RolePermissions.RemoveRange(db.RolePermissions.Where(rp => rp.RoleId == found!.Id).ToList());
            string[] granted = ["Fuel.Read", "Report.View"];
            // Only codes that exist in the Permissions table get a link; an unknown code in
            // granted is skipped without error.
            foreach (var perm in db.Permissions.Where(p => granted.Contains(p.Code)).ToList())
                db.RolePermissions.Add(new RolePermission { RoleId = found!.Id, PermissionId = perm.Id });
            await db.SaveChangesAsync();
        }

        // The user's codes follow the role's new links: Partner.ViewProfits is gone and Fuel.Read
        // appears, without any change to the user itself.
        Assert.Equal(["Fuel.Read", "Report.View"], (await _station.Send(new GetUserPermissionCodesQuery(userId))).Order());
    }

    [Fact]
    public void Plugins_load_none_from_an_empty_folder_and_the_trust_list_keeps_added_and_revoked_publishers()
    {
        Directory.CreateDirectory(_station.Settings["Plugins:Directory"]!);
        var loader = _station.Services.GetRequiredService<ModuleLoader>();
        // An empty plugin folder yields no modules and an empty audit trail.
        Assert.Empty(loader.LoadAll());
        Assert.Empty(loader.LastAuditTrail);

        var store = _station.Services.GetRequiredService<PluginTrustStore>();
        const string pem = "-----BEGIN PUBLIC KEY-----\nAAAA\n-----END PUBLIC KEY-----";
        store.AddOrUpdatePublisher(new TrustedPublisher { PublisherId = "acme", Name = "أكمي", PublicKeyPem = pem });
        Assert.True(store.TryGetTrusted("acme", out var key));
        Assert.Equal(pem, key);

        var path = _station.Settings["Plugins:TrustListPath"]!;
        // A second store on the same path sees the publisher, so AddOrUpdatePublisher writes the
        // trust list to the file.
        var reread = new PluginTrustStore(path, NullLogger<PluginTrustStore>.Instance);
        Assert.Equal(("acme", false), (Assert.Single(reread.ListExtraPublishers()).PublisherId, reread.ListExtraPublishers()[0].Revoked));

        // Revoking keeps the entry in the list with Revoked set. Both this store and a freshly
        // read one then stop returning its key.
        store.Revoke("acme");
        Assert.False(store.TryGetTrusted("acme", out _));
        reread = new PluginTrustStore(path, NullLogger<PluginTrustStore>.Instance);
        Assert.True(Assert.Single(reread.ListExtraPublishers()).Revoked);
        Assert.False(reread.TryGetTrusted("acme", out _));

        // A bare file name with no directory part resolves against the working directory. The
        // random name avoids clashing with other runs, and finally removes the file.
        var bare = $"trust-{Guid.NewGuid():N}.json";
        try
        {
            new PluginTrustStore(bare, NullLogger<PluginTrustStore>.Instance)
                .AddOrUpdatePublisher(new TrustedPublisher { PublisherId = "acme", Name = "أكمي", PublicKeyPem = pem });
            Assert.True(new PluginTrustStore(bare, NullLogger<PluginTrustStore>.Instance).TryGetTrusted("acme", out _));
        }
        finally { File.Delete(bare); }
    }
}
