using System;
using MediatR;
using FuelStation.Application.Common.Interfaces;
using FuelStation.Domain.Common;
using FuelStation.Domain.Entities;

namespace FuelStation.Application.Features.Accounting.Partners;

/// <summary>
/// Contact defaults to an empty string, so a partner can be added with a name only.
/// </summary>
public record AddPartnerCommand(string Name, string Contact = "") : IRequest<Guid>, IRequirePermission
{
    public string RequiredPermission => "Partner.Manage";
}
