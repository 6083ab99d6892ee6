/*
 * Records a new additional-income entry against a cycle. The validator checks the source and the
 * amount, and the handler builds the entity, saves it and returns its Id.
 */
using FluentValidation;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Entities;
using MediatR;

namespace FuelStation.Application.Features.Accounting.Financials;

public record AddAdditionalIncomeCommand(Guid CycleId, string Source, decimal Amount, DateOnly Date)
    : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "FinancialEntry.Manage";
}

public class AddAdditionalIncomeCommandValidator : AbstractValidator<AddAdditionalIncomeCommand>
{
    public AddAdditionalIncomeCommandValidator()
    {
        RuleFor(x => x.Source).NotEmpty().MaximumLength(300).WithMessage("المصدر مطلوب.");
        // Only strictly positive amounts pass, so zero or negative values are rejected.
        RuleFor(x => x.Amount).GreaterThan(0).WithMessage("المبلغ يجب أن يكون أكبر من صفر.");
    }
}

public class AddAdditionalIncomeCommandHandler(IAppDbContext db)
    : IRequestHandler<AddAdditionalIncomeCommand, Guid>
{
    public async Task<Guid> Handle(AddAdditionalIncomeCommand req, CancellationToken ct)
    {
        // The command fields are copied onto the entity as given; CycleId is not checked here.
        var item = new AdditionalIncome
        {
            CycleId = req.CycleId,
            Source = req.Source,
            Amount = req.Amount,
            Date = req.Date,
        };
        db.AdditionalIncomes.Add(item);
        await db.SaveChangesAsync(ct);
        // The Id is read only after SaveChangesAsync has completed, so the caller gets the key of
        // the saved entry.
        return item.Id;
    }
}
