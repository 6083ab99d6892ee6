/*
 * Records a new expense against a cycle and a category. The validator requires a category and a
 * positive amount, and the handler maps the command onto an Expense, saves it and returns its Id.
 * Notes is optional and defaults to null.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record AddExpenseCommand(
    Guid CycleId,
    Guid CategoryId,
    decimal Amount,
    DateOnly Date,
    string? Notes = null) : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "FinancialEntry.Manage";
}

public class AddExpenseCommandValidator : AbstractValidator<AddExpenseCommand>
{
    public AddExpenseCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so a category that was never set fails here.
        RuleFor(x => x.CategoryId).NotEmpty().WithMessage("فئة المصروف مطلوبة.");
        RuleFor(x => x.Amount).GreaterThan(0).WithMessage("المبلغ يجب أن يكون أكبر من صفر.");
    }
}

public class AddExpenseCommandHandler(IAppDbContext db) : IRequestHandler<AddExpenseCommand, Guid>
{
    public async Task<Guid> Handle(AddExpenseCommand req, CancellationToken ct)
    {
        var item = new Expense
        {
            CycleId = req.CycleId,
            CategoryId = req.CategoryId,
            Amount = req.Amount,
            Date = req.Date,
            Notes = req.Notes,
        };
        db.Expenses.Add(item);
        await db.SaveChangesAsync(ct);
        // The Id is read only after the save has completed.
        return item.Id;
    }
}
