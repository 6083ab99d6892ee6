using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;

namespace FuelStationSystem.Common;

/// <summary>Password and lockout rules the settings page edits, kept in a local JSON file.</summary>
public sealed class SecuritySettings
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "FuelStationSystem", "security.json");

    public int PasswordMinLength { get; set; } = 8;
    public bool RequireUppercase { get; set; } = true;
    public bool RequireLowercase { get; set; } = true;
    public bool RequireDigit { get; set; } = true;
    public bool RequireSpecialChar { get; set; } = true;
    public int MaxFailedAttempts { get; set; } = 5;
    public int LockoutMinutes { get; set; } = 10;

    /// <summary>The saved rules, or the defaults when no file exists or it cannot be read.</summary>
    public static SecuritySettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<SecuritySettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (JsonException) { }
        return new();
    }

    /// <summary>Sets Identity's password and lockout rules to these values.</summary>
    public void ApplyTo(IdentityOptions options)
    {
        options.Password.RequiredLength = PasswordMinLength;
        options.Password.RequireUppercase = RequireUppercase;
        options.Password.RequireLowercase = RequireLowercase;
        options.Password.RequireDigit = RequireDigit;
        // RequireSpecialChar maps onto Identity's non-alphanumeric rule.
        options.Password.RequireNonAlphanumeric = RequireSpecialChar;
        options.Lockout.MaxFailedAccessAttempts = MaxFailedAttempts;
        // Example: 10 minutes gives a lockout of 00:10:00. Zero minutes means accounts are
        // locked for no time at all.
        options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(LockoutMinutes);
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
