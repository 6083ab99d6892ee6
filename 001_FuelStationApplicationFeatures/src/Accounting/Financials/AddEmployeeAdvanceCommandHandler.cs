/*
 * Records a new employee advance. The validator requires an employee and a positive amount, and
 * the handler stores the advance as unsettled and returns its Id.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public class AddEmployeeAdvanceCommandValidator : AbstractValidator<AddEmployeeAdvanceCommand>
{
    public AddEmployeeAdvanceCommandValidator()
    {
        RuleFor(x => x.EmployeeId).NotEmpty().WithMessage("الموظف مطلوب.");
        // Zero and negative amounts fail here, for example 0 or -50.
        RuleFor(x => x.Amount).GreaterThan(0).WithMessage("المبلغ يجب أن يكون أكبر من صفر.");
    }
}

public class AddEmployeeAdvanceCommandHandler : IRequestHandler<AddEmployeeAdvanceCommand, Guid>
{
    private readonly IAppDbContext _db;
    public AddEmployeeAdvanceCommandHandler(IAppDbContext db) => _db = db;

    public async Task<Guid> Handle(AddEmployeeAdvanceCommand req, CancellationToken ct)
    {
        var item = new EmployeeAdvance
        {
            EmployeeId = req.EmployeeId,
            Amount     = req.Amount,
            Date       = req.Date,
            Settled    = false
        };
        _db.EmployeeAdvances.Add(item);
        await _db.SaveChangesAsync(ct);
        return item.Id;
    }
}
