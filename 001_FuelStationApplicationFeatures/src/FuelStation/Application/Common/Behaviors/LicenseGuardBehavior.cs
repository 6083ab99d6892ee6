using FuelStation.Application.Common.Exceptions;
using FuelStation.Application.Common.Interfaces;
using MediatR;

namespace FuelStation.Application.Common.Behaviors;

/// <summary>
/// يمنع تنفيذ أي أمر كتابي (اسم نوعه ينتهي بـ<c>Command</c>) عند انتهاء الترخيص — خادم-سند R11،
/// إلا إن صرّح الأمر بـ<see cref="IBypassLicenseGuard"/>.
/// الاستعلامات (<c>Query</c>) تمرّ دائماً لأن الترخيص المنتهي يُبقي البرنامج للقراءة فقط.
/// </summary>
public sealed class LicenseGuardBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly ILicenseGuardState _license;

    public LicenseGuardBehavior(ILicenseGuardState license)
    {
        _license = license;
    }

    public Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken ct)
    {
        // Decided by the type name ending in "Command" with ordinal case, so a write request named
        // otherwise is never blocked.
        if (typeof(TRequest).Name.EndsWith("Command", StringComparison.Ordinal) &&
            !_license.IsValid &&
            request is not IBypassLicenseGuard)
        {
            throw new LicenseExpiredException();
        }

        // Queries and bypassing commands pass even with an expired licence.
        return next();
    }
}
