/*
 * Declares two enums: three balance-sheet categories and two profit-and-loss categories.
 */
namespace GardeVo.QuareVik.App.Services;

public enum BalanceSheetCategory { Asset, Liability, Equity }

public enum ProfitAndLossCategory { Revenue, Expense }
