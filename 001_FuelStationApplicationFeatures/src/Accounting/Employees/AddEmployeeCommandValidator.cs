/*
 * Rules for AddEmployeeCommand: Name is required and at most 200 characters, and Salary must be at
 * least zero, so 0 passes and -1 fails. Position has no rule.
 */
using FluentValidation;

namespace FuelStation.Application.Features.Accounting.Employees;

public class AddEmployeeCommandValidator : AbstractValidator<AddEmployeeCommand>
{
    public AddEmployeeCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200).WithMessage("اسم الموظف مطلوب.");
        RuleFor(x => x.Salary).GreaterThanOrEqualTo(0).WithMessage("الراتب يجب أن يكون صفراً أو أكثر.");
    }
}
