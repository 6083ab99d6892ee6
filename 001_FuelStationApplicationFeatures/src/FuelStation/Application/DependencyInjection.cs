/*
 * Registers the application layer with the service container: every FluentValidation validator in
 * this assembly as scoped, every MediatR handler in it, and three open-generic pipeline behaviors
 * as transient, wrapped around each request.
 */
using System.Reflection;
using FluentValidation;
using FuelStation.Application.Common.Behaviors;
using Microsoft.Extensions.DependencyInjection;

namespace FuelStation.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        // Both the validator scan and the MediatR scan use this one assembly, so validators or
        // handlers defined elsewhere are not picked up here.
        var assembly = Assembly.GetExecutingAssembly();

        // FluentValidation — auto-discover all AbstractValidator<T> in this assembly
        services.AddValidatorsFromAssembly(
            assembly,
            lifetime: ServiceLifetime.Scoped);

        services.AddMediatR(cfg =>
        {
            cfg.RegisterServicesFromAssembly(assembly);

            // Pipeline order:
            //   LicenseGuard → Permission → Validation → Handler
            cfg.AddOpenBehavior(typeof(LicenseGuardBehavior<,>),  ServiceLifetime.Transient);
            cfg.AddOpenBehavior(typeof(PermissionBehavior<,>),    ServiceLifetime.Transient);
            cfg.AddOpenBehavior(typeof(ValidationBehavior<,>),    ServiceLifetime.Transient);
        });

        return services;
    }
}
