/*
 * Returns all employees sorted by name, projecting each to EmployeeDto inside the query so only
 * those five fields are read. An empty table gives an empty list.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using FuelStation.Application.Common.Interfaces;

namespace FuelStation.Application.Features.Accounting.Employees;

public class GetEmployeesQueryHandler : IRequestHandler<GetEmployeesQuery, List<EmployeeDto>>
{
    private readonly IAppDbContext _db;
    public GetEmployeesQueryHandler(IAppDbContext db) => _db = db;

    public async Task<List<EmployeeDto>> Handle(GetEmployeesQuery req, CancellationToken ct)
    {
        return await _db.Employees
            .OrderBy(e => e.Name)
            .Select(e => new EmployeeDto(e.Id, e.Name, e.Position, e.Salary, e.HireDate))
            .ToListAsync(ct);
    }
}
