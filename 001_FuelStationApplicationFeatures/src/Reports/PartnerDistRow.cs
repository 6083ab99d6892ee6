/*
 * Immutable positional record holding one partner's name, percent share and amount.
 */
using MediatR;
namespace FuelStation.Application.Features.Reports;
public record PartnerDistRow(string PartnerName, decimal Percent, decimal Amount);
