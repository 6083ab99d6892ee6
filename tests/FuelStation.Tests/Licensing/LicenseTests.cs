/*
 * Checks the licence flow on a fresh station per test, since both tests change the stored licence
 * or the guard. The first covers a new trial and its expiry, which leaves the program read-only.
 * The second covers the request code contents and the refusal of activation codes that do not
 * verify.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FuelStation.Application.Common.Exceptions;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Application.Features.Fuel.FuelTypes;
using FuelStation.Application.Features.Licensing;
using FuelStation.Infrastructure.Licensing;
using FuelStation.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStation.Tests.Licensing;

/// <summary>Each test gets a fresh station: they change the stored licence and the guard.</summary>
public class LicenseTests : IAsyncLifetime
{
    private readonly StationFixture _station = new();

    public Task InitializeAsync() => _station.InitializeAsync();
    public Task DisposeAsync() => _station.DisposeAsync();

    [Fact]
    public async Task Fresh_trial_runs_six_months_and_a_passed_one_is_invalid_and_read_only()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var status = (await _station.Send(new GetLicenseStatusQuery(_station.StationId)))!;
        Assert.True(status.IsValid && status.IsTrialActive && !status.IsActivated);
        Assert.Equal((today, today.AddMonths(6)), (status.TrialStartDate, status.TrialEndDate));
        // Days remaining is the plain day difference from today to the trial end.
        Assert.Equal(today.AddMonths(6).DayNumber - today.DayNumber, status.DaysRemaining);

        // Backdating the start by six months and a day puts the trial end at yesterday.
        await _station.Db(db => db.Licenses.ExecuteUpdateAsync(s => s.SetProperty(l => l.TrialStartDate, today.AddMonths(-6).AddDays(-1))));

        // App.CheckLicenseAsync: initialise the trial (kept as stored), read the status, set the guard.
        await _station.Send(new InitializeTrialCommand(_station.StationId));
        var license = await _station.Send(new GetLicenseStatusQuery(_station.StationId));
        var guard = _station.Services.GetRequiredService<ILicenseGuardState>();
        guard.Update(license is not null && license.IsValid);

        Assert.False(license!.IsValid || license.IsTrialActive);
        // An expired trial reports 0 days remaining rather than a negative count.
        Assert.Equal((0, today.AddDays(-1)), (license.DaysRemaining, license.TrialEndDate));
        Assert.False(guard.IsValid);
        // With the guard invalid, a create is refused with LicenseExpiredException, while the read
        // below still returns data.
        await Assert.ThrowsAsync<LicenseExpiredException>(() => _station.Send(new CreateFuelTypeCommand("كاز")));
        Assert.NotEmpty(await _station.Send(new GetFuelTypesQuery()));
    }

    [Fact]
    public async Task Request_code_names_station_and_device_and_a_code_that_does_not_verify_stores_nothing()
    {
        var fingerprint = DeviceFingerprint.Compute();
        Assert.Matches("^[0-9A-F]{16}$", fingerprint);
        var code = LicenseCryptoService.GenerateRequestCode(_station.StationId, fingerprint);
        // The request code is Base64 JSON with dashes inserted. Stripping the dashes and padding
        // to a multiple of four restores it; for example, 22 characters pad to 24 with two '='.
        var raw = code.Replace("-", "");
        var json = JsonDocument.Parse(Convert.FromBase64String(raw.PadRight((raw.Length + 3) / 4 * 4, '='))).RootElement;
        Assert.Equal(_station.StationId.ToString(), json.GetProperty("stationId").GetString());
        Assert.Equal(fingerprint, json.GetProperty("fingerprint").GetString());

        // Signed with a key that is not the program's: refused before anything is sent (LicenseViewModel.ActivateAsync).
        using var rsa = RSA.Create(2048);
        var foreign = LicenseCryptoService.CreateActivationCode(rsa.ExportRSAPrivateKeyPem(), _station.StationId, fingerprint, DateOnly.FromDateTime(DateTime.Today).AddYears(1));
        var payload = foreign.Split('.')[0];
        // Three codes must fail: one signed by a foreign key, a malformed string, and one whose
        // signature part is just its own payload.
        foreach (var bad in new[] { foreign, "not-a-code", payload + "." + payload })
            Assert.Throws<InvalidOperationException>(() => LicenseCryptoService.VerifyActivationCode(bad, _station.StationId, fingerprint));

        var stored = await _station.Db(db => db.Licenses.SingleAsync());
        // The ?? result is null only when Token and Fingerprint are both null, so nothing from the
        // failed activations reached the database.
        Assert.Null(stored.Token ?? stored.Fingerprint);
        Assert.Null(stored.ActivatedAt);
        Assert.True((await _station.Send(new GetLicenseStatusQuery(_station.StationId)))!.IsTrialActive);
    }
}
