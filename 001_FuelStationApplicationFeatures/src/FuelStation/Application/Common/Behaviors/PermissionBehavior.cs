using FuelStation.Application.Common.Exceptions;
using FuelStation.Application.Common.Interfaces;
using MediatR;

namespace FuelStation.Application.Common.Behaviors;

/// <summary>
/// يمنع تنفيذ أي أمر/استعلام يطلب صلاحية لا يملكها المستخدم الحالي.
/// كل أمر أو استعلام يريد فرض صلاحية فقط يصرّح بـ<see cref="IRequirePermission"/>؛
/// هذا السلوك يطبّقه آلياً قبل وصوله إلى المعالج، فلا يستطيع مستخدم بلا صلاحية استدعاء
/// أمر مباشرة (مثلاً بعد التنقّل برابط مخفيّ في الواجهة) لأنّ الفحص هنا لا الواجهة.
/// الأمر/الاستعلام بلا صلاحية مطلوبة (لا يصرّح بالواجهة) يُسمح به دائماً.
/// </summary>
public sealed class PermissionBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly ICurrentUserService _currentUser;

    public PermissionBehavior(ICurrentUserService currentUser)
    {
        _currentUser = currentUser;
    }

    public Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken ct)
    {
        // Requests that don't implement IRequirePermission skip the check entirely.
        if (request is IRequirePermission required && !_currentUser.HasPermission(required.RequiredPermission))
        {
            // Thrown before next() runs, so the handler never executes and nothing is saved.
            throw new ForbiddenException(required.RequiredPermission);
        }

        return next();
    }
}
