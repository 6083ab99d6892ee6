/*
 * Adds, edits, lists and deletes employees and a cycle's incomes, expenses, salary payments and
 * advances through StationFixture. It checks that each edit replaces the stored fields and that a
 * blank name or a zero amount is refused. Both tests share one StationFixture through
 * IClassFixture, so what one test adds is still there for the other.
 */
using FluentValidation;
using FuelStation.Application.Features.Accounting.Cycles;
using FuelStation.Application.Features.Accounting.Employees;
using FuelStation.Application.Features.Accounting.Financials;
using FuelStation.Domain.Enums;
using FuelStation.Tests.Support;

namespace FuelStation.Tests.Accounting;

/// <summary>FinancialEntriesViewModel's incomes, expenses, salaries and advances; EmployeesViewModel.</summary>
public class FinancialEntriesTests : IClassFixture<StationFixture>
{
    private readonly StationFixture _station;
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    public FinancialEntriesTests(StationFixture station) => _station = station;

    [Fact]
    public async Task Employees_are_added_edited_and_listed()
    {
        var id = await _station.Send(new AddEmployeeCommand("حسن", "محاسب", 300000, Today.AddYears(-1)));
        // The update takes no hire date, so the date given when adding must survive it.
        await _station.Send(new UpdateEmployeeCommand(id, "حسن كريم", "مدير", 450000));
        var employee = (await _station.Send(new GetEmployeesQuery())).Single(e => e.Id == id);
        Assert.Equal(("حسن كريم", "مدير", 450000m, Today.AddYears(-1)), (employee.Name, employee.Position, employee.Salary, employee.HireDate));
        // An empty name is refused with a validation error.
        await Assert.ThrowsAsync<ValidationException>(() => _station.Send(new AddEmployeeCommand("", "عامل", 1, Today)));
    }

    [Fact]
    public async Task Incomes_expenses_salaries_and_advances_are_added_edited_listed_and_deleted()
    {
        var cycleId = await _station.CurrentCycleId();
        var categories = await _station.Send(new GetExpenseCategoriesQuery());
        var employee = await _station.Send(new AddEmployeeCommand("مصطفى", "عامل", 250000, Today));
        var other = await _station.Send(new AddEmployeeCommand("يوسف", "عامل", 250000, Today));

        var incomeId = await _station.Send(new AddAdditionalIncomeCommand(cycleId, "غسيل", 1000, Today));
        await _station.Send(new UpdateAdditionalIncomeCommand(incomeId, "تشحيم", 1500, Today.AddDays(-1)));
        // Assert.Single on this list and the later ones relies on the other test in this class
        // adding only an employee, not cycle entries.
        var income = Assert.Single(await _station.Send(new GetAdditionalIncomesQuery(cycleId)));
        Assert.Equal((incomeId, "تشحيم", 1500m, Today.AddDays(-1)), (income.Id, income.Source, income.Amount, income.Date));

        // A zero expense amount is refused.
        await Assert.ThrowsAsync<ValidationException>(() => _station.Send(new AddExpenseCommand(cycleId, categories[0].Id, 0, Today, null)));
        var expenseId = await _station.Send(new AddExpenseCommand(cycleId, categories[0].Id, 2000, Today, "فاتورة"));
        await _station.Send(new UpdateExpenseCommand(expenseId, categories[1].Id, 2500, Today, null));
        var expense = Assert.Single(await _station.Send(new GetExpensesQuery(cycleId)));
        // The update moves the expense to the second category, and the null note replaces the
        // earlier one, so an edit can clear notes.
        Assert.Equal((categories[1].Id, categories[1].Name, 2500m, (string?)null), (expense.CategoryId, expense.CategoryName, expense.Amount, expense.Notes));

        var salaryId = await _station.Send(new AddSalaryPaymentCommand(cycleId, employee, 250000, Today));
        await _station.Send(new UpdateSalaryPaymentCommand(salaryId, other, 200000, Today));
        var salary = Assert.Single(await _station.Send(new GetSalaryPaymentsQuery(cycleId)));
        // Moving the payment to the other employee changes the name the list reports, so that name
        // follows the payment's current employee.
        Assert.Equal((other, "يوسف", 200000m, cycleId), (salary.EmployeeId, salary.EmployeeName, salary.Amount, salary.CycleId));

        var advanceId = await _station.Send(new AddEmployeeAdvanceCommand(employee, 5000, Today));
        await _station.Send(new UpdateEmployeeAdvanceCommand(advanceId, employee, 7000, Today));
        // SettleAdvanceCommand carries no date, yet the advance is expected to read as settled on
        // Today.
        await _station.Send(new SettleAdvanceCommand(advanceId));
        var advance = Assert.Single(await _station.Send(new GetEmployeeAdvancesQuery(null, false)));
        Assert.Equal(("مصطفى", 7000m, true, (DateOnly?)Today), (advance.EmployeeName, advance.Amount, advance.Settled, advance.SettledDate));

        // Each delete removes only its own entry, and all four lists end empty.
        await _station.Send(new DeleteAdditionalIncomeCommand(incomeId));
        await _station.Send(new DeleteExpenseCommand(expenseId));
        await _station.Send(new DeleteSalaryPaymentCommand(salaryId));
        await _station.Send(new DeleteEmployeeAdvanceCommand(advanceId));
        Assert.Empty(await _station.Send(new GetAdditionalIncomesQuery(cycleId)));
        Assert.Empty(await _station.Send(new GetExpensesQuery(cycleId)));
        Assert.Empty(await _station.Send(new GetSalaryPaymentsQuery(cycleId)));
        Assert.Empty(await _station.Send(new GetEmployeeAdvancesQuery(null, false)));
    }
}
