using FluentValidation;
using MediatR;

namespace FuelStation.Application.Common.Behaviors;

/// <summary>
/// Pipeline behavior يشغّل كل <see cref="IValidator{TRequest}"/> مسجّل داخل MediatR
/// قبل وصول الأمر/الاستعلام إلى المعالج. إن فشل أيّ تحقق يُرمى
/// <see cref="ValidationException"/> بقائمة أخطاء مفصّلة لكل حقل.
/// </summary>
public sealed class ValidationBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly IEnumerable<IValidator<TRequest>> _validators;

    public ValidationBehavior(IEnumerable<IValidator<TRequest>> validators)
    {
        _validators = validators;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken ct)
    {
        // With no validators registered the context is skipped and the request goes straight on.
        if (!_validators.Any())
        {
            return await next();
        }

        var ctx = new ValidationContext<TRequest>(request);
        // All validators run together on one shared context, and every failure is collected rather
        // than stopping at the first.
        var results = await Task.WhenAll(_validators.Select(v => v.ValidateAsync(ctx, ct)));
        var failures = results
            .SelectMany(r => r.Errors)
            .Where(f => f is not null)
            .ToList();

        if (failures.Count > 0)
        {
            // One exception carries the failures from every validator, so the caller sees all
            // field errors at once.
            throw new ValidationException(failures);
        }

        return await next();
    }
}
