/*
 * Describes one imported data section for a summary list: fixed counts and flags, plus an
 * observable selection state. Labels are computed on read. DisplayName first looks the raw section
 * name up in a fixed table and otherwise falls back to splitting the PascalCase name into words.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed partial class SectionSummaryViewModel : ObservableObject
{
    [ObservableProperty]
    private bool isSelected;

    public SectionSummaryViewModel(string name, int rowCount, int columnCount, bool hasPii, bool isMissing = false)
    {
        Name = name;
        RowCount = rowCount;
        ColumnCount = columnCount;
        HasPii = hasPii;
        IsMissing = isMissing;
    }

    public string Name { get; }

    public string DisplayName => DisplaySectionName(Name);

    public int RowCount { get; }

    public int ColumnCount { get; }

    public bool HasPii { get; }

    public bool IsMissing { get; }

    public bool IsAvailable => !IsMissing;

    public string CountLabel => $"{RowCount:N0}";

    /// <summary>
    /// Missing wins over PII: a missing section shows only the no-rows text, whatever HasPii is.
    /// Otherwise 1234 columns with PII reads "1,234 columns, PII".
    /// </summary>
    public string DetailLabel => IsMissing
        ? "No rows imported yet"
        : HasPii
            ? $"{ColumnCount:N0} columns, PII"
            : $"{ColumnCount:N0} columns";

    private static string DisplaySectionName(string name)
    {
        // The table takes priority over splitting, so a name can get a label that splitting would
        // not give, such as "Accounts" becoming "Chart of Accounts".
        return name switch
        {
            "BankTransactions" => "Bank Transactions",
            "ChartOfAccounts" or "Accounts" => "Chart of Accounts",
            "CreditNotes" => "Credit Notes",
            "HistoryAndNotes" => "History And Notes",
            "JournalLines" => "Journal Lines",
            "ManualJournals" => "Manual Journals",
            "PurchaseOrders" => "Purchase Orders",
            "RepeatingInvoices" => "Repeating Invoices",
            "TrackingCategories" => "Tracking Categories",
            "BrandingThemes" => "Branding Themes",
            "FixedAssetDetails" => "Fixed Asset Details",
            "FixedAssetSnapshots" => "Fixed Asset Snapshots",
            "PayrollCalendars" => "Payroll Calendars",
            "PayrollEmployees" => "Payroll Employees",
            "PayrollLeaveApplications" => "Payroll Leave Applications",
            "PayrollPayItems" => "Payroll Pay Items",
            "PayrollPayRuns" => "Payroll Pay Runs",
            "PayrollPayTemplates" => "Payroll Pay Templates",
            "PayrollPayslips" => "Payroll Payslips",
            "PayrollSalaryAndWages" => "Payroll Salary And Wages",
            "PayrollTimesheetLines" => "Payroll Timesheet Lines",
            "ProjectTimeEntries" => "Project Time Entries",
            "ProjectUsers" => "Project Users",
            _ => SplitPascalCase(name)
        };
    }

    /// <summary>
    /// Null, empty or whitespace input is returned unchanged. The builder reserves 8 extra
    /// characters for the inserted spaces.
    /// </summary>
    private static string SplitPascalCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var output = new System.Text.StringBuilder(value.Length + 8);
        for (var i = 0; i < value.Length; i++)
        {
            var current = value[i];
            // A space goes before an upper-case letter only after the first character and not
            // after whitespace. It is added when the previous letter is lower case, or when the
            // next one is, so an acronym stays whole. For example, "TaxRates" gets a space at 'R'
            // because 'x' is lower, giving "Tax Rates". In "XMLImport", 'M' and 'L' get no space,
            // and 'I' does because 'm' follows, giving "XML Import".
            if (i > 0 && char.IsUpper(current) && !char.IsWhiteSpace(value[i - 1]))
            {
                var previousIsLower = char.IsLower(value[i - 1]);
                var nextStartsWord = i + 1 < value.Length && char.IsLower(value[i + 1]);
                if (previousIsLower || nextStartsWord)
                {
                    output.Append(' ');
                }
            }

            output.Append(current);
        }

        return output.ToString();
    }
}
