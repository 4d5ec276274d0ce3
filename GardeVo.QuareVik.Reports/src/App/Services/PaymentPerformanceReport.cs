/*
 * Holds a payment performance summary: per-customer rows, their count, average days to pay,
 * average on-time percent, and total outstanding.
 */
using System.Collections.Generic;

namespace GardeVo.QuareVik.App.Services;

public sealed record PaymentPerformanceReport(
    IReadOnlyList<PaymentPerformanceCustomer> Customers,
    int CustomerCount,
    decimal AverageDaysToPay,
    decimal AverageOnTimePercent,
    decimal TotalOutstanding)
{
    /// <summary>
    /// One shared instance with no customers and every figure zero, created once and returned on
    /// each access.
    /// </summary>
    public static PaymentPerformanceReport Empty { get; } = new(
        System.Array.Empty<PaymentPerformanceCustomer>(),
        0,
        0m,
        0m,
        0m);
}
