global using MediatR;
global using Microsoft.EntityFrameworkCore;
using FuelStation.Domain.Entities;
using FuelStation.Domain.Enums;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using System.Linq.Expressions;
using System.Security.Claims;

namespace FuelStation.Application.Features.Reports;

        // ─ DTO ────────────────────────────────────────────────────────────────────

        public record CycleFinancialReportDto(
            StationHeaderDto Station,
            Guid CycleId,
            DateOnly StartDate,
            DateOnly EndDate,
            CycleType CycleType,
            decimal TotalDistributedLiters,
            decimal TotalSoldLiters,
            decimal FuelRevenue,
            decimal ExtraIncome,
            decimal TotalRevenue,
            decimal Expenses,
            decimal Salaries,
            decimal Advances,
            decimal FuelPurchasesCost,
            decimal FuelShortageCost,
            decimal TotalCosts,
            decimal CarryForwardIn,
            decimal NetProfit,
            decimal CarryForwardOut,
            decimal DistributableProfit,
            DateTime ClosedAt,
            List<PartnerDistRow> PartnerDistributions,
            decimal TotalPurchasedLiters,
            decimal TotalShortageLiters,
            List<FuelTypeFinancialRow> FuelBreakdown
        );

        /// <summary>
        /// One row per fuel type in a cycle's report. Quantities are in liters and amounts in the
        /// station's currency. The report query sets Sold = max(0, Distributed - Free), Revenue =
        /// Sold * SellPrice and NetProfit = Revenue - TotalPurchaseCost, recomputed from the
        /// readings and the cycle's purchases, so they need not sum exactly to the report's stored
        /// FuelPurchasesCost or NetProfit.
        /// </summary>
        public record FuelTypeFinancialRow(
            string  FuelTypeName,
            decimal PurchasedQty,
            decimal ShortageQty,
            decimal PurchaseUnitCost,
            decimal Distributed,
            decimal Free,
            decimal Sold,
            decimal SellPrice,
            decimal Revenue,
            decimal TotalPurchaseCost,
            decimal NetProfit
        );
