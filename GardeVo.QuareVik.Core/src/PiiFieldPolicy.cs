using System;
using System.Collections.Generic;
using System.Linq;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.Core;

/// <summary>
/// Decides which report columns hold personal information (PII).
///
/// A column holds personal information when it carries a personal field
/// name, or when a generic field sits in a section that carries personal
/// data. An <c>Email</c>, <c>Phone</c> or <c>DateOfBirth</c> column is PII
/// in any section it appears in.
/// </summary>
public static class PiiFieldPolicy
{
    // Deliberately specific field names only. Locality-level words like
    // "Suburb" or "Town" are omitted because personal and company records can
    // share the same section and field names in source files.
    private static readonly HashSet<string> SensitiveFields = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "FirstName", "MiddleName", "LastName", "FullName", "ContactName",
        "EmployeeName", "Email", "EmailAddress",
        "ContactNumber", "Phone", "PhoneNumber", "TelephoneNumber",
        "TelephonePhoneNumber", "Mobile", "MobileNumber", "MobilePhoneNumber",
        "BankAccountNumber", "BankAccountDetails", "Bsb", "BankAccountId",
        "BankAccountID", "TaxNumber", "TaxFileNumber", "Tfn", "IrdNumber",
        "DateOfBirth", "BirthDate"
    };

    // Xero sheets where these generic fields normally contain personal names.
    // This deliberately does not mask organisation names, locations, or
    // references merely because they share a word with a personal field.
    private static readonly HashSet<string> PersonalNameSections = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "Contacts", "Employees", "PayrollEmployees", "PayrollEmployeeBankAccounts",
        "PayrollLeaveApplications", "PayrollPayslips", "PayrollSalaryAndWages",
        "XeroUsers"
    };

    /// <summary>
    /// Sections where account-number and account-name columns identify a person's bank details
    /// rather than a ledger account.
    /// </summary>
    private static readonly HashSet<string> BankDetailSections = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "BankTransactions", "BankTransfers", "BatchPayments", "Payments",
        "PayrollEmployeeBankAccounts"
    };

    /// <summary>
    /// Matching is case-insensitive throughout. Any field containing Email, Phone or Mobile is
    /// caught wherever it appears, so "WorkEmail" counts. Address, name and bank columns count only
    /// in the listed sections, so "AccountName" is PII in Payments but not in a chart of accounts.
    /// </summary>
    public static bool IsSensitiveField(string sectionName, string fieldName)
        // Concrete names are unambiguous wherever they appear.
        => SensitiveFields.Contains(fieldName)
            || fieldName.Contains("Email", StringComparison.OrdinalIgnoreCase)
            || fieldName.Contains("Phone", StringComparison.OrdinalIgnoreCase)
            || fieldName.Contains("Mobile", StringComparison.OrdinalIgnoreCase)
            // Address columns are PII only when the section is person-scoped.
            || (fieldName.StartsWith("Address", StringComparison.OrdinalIgnoreCase)
                && PersonalNameSections.Contains(sectionName))
            || (fieldName.Contains("StreetAddress", StringComparison.OrdinalIgnoreCase)
                && PersonalNameSections.Contains(sectionName))
            || (fieldName.Contains("PostalAddress", StringComparison.OrdinalIgnoreCase)
                && PersonalNameSections.Contains(sectionName))
            || (fieldName.Contains("PhysicalAddress", StringComparison.OrdinalIgnoreCase)
                && PersonalNameSections.Contains(sectionName))
            // Generic personal-name fields are PII only in personal-name
            // sections.
            || (PersonalNameSections.Contains(sectionName)
                && IsAnyOf(fieldName, "Name", "DisplayName", "AccountName", "User"))
            // Bank account identifiers are PII in payment sheets.
            || (BankDetailSections.Contains(sectionName)
                && IsAnyOf(fieldName, "AccountNumber", "AccountName", "BankAccountName"))
            || (string.Equals(sectionName, "HistoryAndNotes",
                StringComparison.OrdinalIgnoreCase)
                && IsAnyOf(fieldName, "User", "ParentName"));

    private static bool IsAnyOf(string value, params string[] names)
        => names.Any(name => string.Equals(value, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A section's PII columns: the headers that are declared, plus any
    /// header the classifier marks as sensitive.
    /// </summary>
    public static IReadOnlyList<string> Resolve(
        string sectionName,
        IEnumerable<string> headers,
        IEnumerable<string>? declaredColumns = null)
    {
        // Declared names are compared without regard to case, so "email" marks an "Email" header.
        // A null list adds nothing, and the classifier alone decides.
        var declared = (declaredColumns ?? Array.Empty<string>())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The output keeps header order and uses only header spellings. A declared name with no
        // matching header is dropped, and case-distinct duplicate headers both stay.
        return headers
            .Where(header => declared.Contains(header)
                || IsSensitiveField(sectionName, header))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Applies the shared column classifier to every table.
    /// </summary>
    public static ReportData Apply(ReportData reportData)
    {
        // Each table is rebuilt with its PII list recomputed from the section name, with the
        // existing list counting as declared. Running this twice gives the same result, and a
        // previously declared column is never dropped.
        var tables = reportData.Tables.ToDictionary(
            pair => pair.Key,
            pair => pair.Value with
            {
                PiiColumns = Resolve(pair.Key, pair.Value.Headers, pair.Value.PiiColumns)
            },
            StringComparer.Ordinal);

        // A new instance is returned and the input is left unchanged. Tables are re-keyed with
        // ordinal comparison.
        return new ReportData
        {
            Tables = tables
        };
    }
}
