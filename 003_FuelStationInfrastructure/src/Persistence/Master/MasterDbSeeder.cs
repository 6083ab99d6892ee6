using FuelStation.Domain.Identity;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;

namespace FuelStation.Infrastructure.Persistence.Master;

/// <summary>
/// Idempotent master-DB bootstrap: ensures the SaaS roles (SaasAdmin and SaasViewer)
/// exist and — on first setup — that a SaasAdmin account exists WITHOUT any
/// station tenant. The caller supplies its first password, which is temporary; the
/// operator must change it on first login.
/// </summary>
public static class MasterDbSeeder
{
    public const string DefaultAdminEmail = "admin@saas-operator.example";
    public const string RoleSaasViewer = "SaasViewer";

    public static async Task SeedAsync(
        UserManager<AppUser> userManager,
        RoleManager<AppRole> roleManager,
        ILogger logger,
        string adminPassword)
    {
        // Each step checks before it creates, so the seeder can run at every startup without
        // making duplicates.
        if (!await roleManager.RoleExistsAsync(DbSeeder.RoleSaasAdmin))
        {
            await roleManager.CreateAsync(new AppRole(DbSeeder.RoleSaasAdmin)
            {
                Description = "مدير منظومة الـ SaaS — صلاحية كاملة على القاعدة الرئيسية",
            });
            logger.LogInformation("Master Seed: تمّ إنشاء دور {Role}.", DbSeeder.RoleSaasAdmin);
        }

        // SaasViewer: a read-only master-panel role.
        if (!await roleManager.RoleExistsAsync(RoleSaasViewer))
        {
            await roleManager.CreateAsync(new AppRole(RoleSaasViewer)
            {
                Description = "عرض فقط في لوحة إدارة الـ SaaS — بلا صلاحيات كتابة",
            });
            logger.LogInformation("Master Seed: تمّ إنشاء دور {Role}.", RoleSaasViewer);
        }

        // Once an account with this email exists, nothing further is done. Its password and roles
        // are left untouched even if they were changed.
        if (await userManager.FindByEmailAsync(DefaultAdminEmail) is not null)
            return;

        var user = new AppUser
        {
            UserName = DefaultAdminEmail,
            Email = DefaultAdminEmail,
            FullName = "مدير SaaS",
            EmailConfirmed = true,
            IsActive = true,
        };
        // The password must pass the configured Identity password rules. If it fails, the errors
        // are logged, the seeder returns, and no role is assigned.
        var createResult = await userManager.CreateAsync(user, adminPassword);
        if (!createResult.Succeeded)
        {
            logger.LogError("Master Seed: فشل إنشاء حساب مدير الـ SaaS الافتراضي: {Errors}",
                string.Join(", ", createResult.Errors.Select(e => e.Description)));
            return;
        }

        // This relies on the SaasAdmin role created above. The result of this call is not checked.
        await userManager.AddToRoleAsync(user, DbSeeder.RoleSaasAdmin);
        logger.LogWarning(
            "Master Seed: تمّ إنشاء حساب مدير SaaS افتراضي ({Email}) بكلمة مرور مؤقّتة — غيّرها فوراً.",
            DefaultAdminEmail);
    }
}
