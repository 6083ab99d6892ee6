/*
 * Records a salary payment against a cycle and an employee. The validator checks the employee and
 * the amount. The handler copies all four command fields into a new SalaryPayment, saves it in one
 * call and returns its Id.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Common;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record AddSalaryPaymentCommand(Guid CycleId, Guid EmployeeId, decimal Amount, DateOnly Date)
    : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "FinancialEntry.Manage";
}

public class AddSalaryPaymentCommandValidator : AbstractValidator<AddSalaryPaymentCommand>
{
    public AddSalaryPaymentCommandValidator()
    {
        // NotEmpty on a Guid fails only for Guid.Empty; any other id passes, whether or not such
        // an employee exists.
        RuleFor(x => x.EmployeeId).NotEmpty().WithMessage("الموظف مطلوب.");
        // The bound is exclusive: an Amount of 0 fails, while 0.01 passes.
        RuleFor(x => x.Amount).GreaterThan(0).WithMessage("المبلغ يجب أن يكون أكبر من صفر.");
    }
}

public class AddSalaryPaymentCommandHandler : IRequestHandler<AddSalaryPaymentCommand, Guid>
{
    private readonly IAppDbContext _db;
    public AddSalaryPaymentCommandHandler(IAppDbContext db) => _db = db;

    public async Task<Guid> Handle(AddSalaryPaymentCommand req, CancellationToken ct)
    {
        var item = new SalaryPayment
        {
            CycleId = req.CycleId,
            EmployeeId = req.EmployeeId,
            Amount = req.Amount,
            Date = req.Date,
        };
        _db.SalaryPayments.Add(item);
        await _db.SaveChangesAsync(ct);
        // Id is read only after SaveChangesAsync has completed.
        return item.Id;
    }
}
