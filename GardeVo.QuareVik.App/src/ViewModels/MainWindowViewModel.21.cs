/*
 * Turns a loaded ReportData into dashboard and workspace display state: an expense donut, owing
 * cards for receivables and payables, a bank account list, cash-flow line and area charts, metric
 * tiles, the section list, organisation details and metadata snapshots. Chart geometry is produced
 * as path-markup strings built from M, L, A and Z commands, with coordinates formatted under the
 * invariant culture so the decimal separator is always a dot. The expense and bank refresh methods
 * only append to DashboardTopExpenses and DashboardBankAccounts and never clear them here. The
 * other surface methods clear and rebuild their own collections before filling them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Core;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Builds up to seven donut slices: the six largest expense accounts in the range, plus one
    /// "Other" slice for the remainder.
    /// </summary>
    private void RefreshDashboardTopExpenses(ReportData reportData, DateTime trailingStart, DateTime currentEnd, IReadOnlySet<string> sourceTypeFilter)
    {
        var profitAndLoss = _profitAndLossService.Build(reportData, DateKey(trailingStart), DateKey(currentEnd), sourceTypeFilter);
        // Accounts at or below half a cent are dropped before ranking, so zero and negative
        // balances never get a slice.
        var topExpenses = profitAndLoss.ExpenseAccounts
            .Where(account => account.Amount > 0.005m)
            .OrderByDescending(account => account.Amount)
            .ToList();

        // With no positive expenses nothing is added, and whatever the collection already holds is
        // left as it is.
        if (topExpenses.Count == 0)
        {
            return;
        }

        // Example: nine accounts give six named slices, and the amounts of the remaining three are
        // summed into otherwise.
        var visibleExpenses = topExpenses.Take(6).ToList();
        var otherExpenses = topExpenses.Skip(6).Sum(account => account.Amount);
        var slices = visibleExpenses
            .Select(account => (Name: account.Name, Amount: account.Amount))
            .ToList();
        if (otherExpenses > 0.005m)
        {
            slices.Add(("Other", otherExpenses));
        }

        // The total equals the sum of every kept account, because "Other" carries everything
        // beyond the first six.
        var total = slices.Sum(slice => slice.Amount);
        // Starting at -90 degrees places the first slice at the top of the ring, since PolarPoint
        // puts -90 at the centre's x and above its y on a y-down canvas.
        var startAngle = -90d;

        for (var sliceIndex = 0; sliceIndex < slices.Count; sliceIndex++)
        {
            var slice = slices[sliceIndex];
            // Example: 250 of a 1000 total sweeps 90 degrees. The total <= 0 guard avoids dividing
            // by zero.
            var sweepAngle = total <= 0 ? 0d : (double)(slice.Amount / total) * 360d;
            // Ring centred at (90,90), with outer radius 76 and inner radius 47.
            var pathData = BuildDonutSlicePath(90, 90, 76, 47, startAngle, sweepAngle);
            var percent = total <= 0 ? 0m : slice.Amount / total * 100m;
            // Colours cycle through the palette, so slice count may exceed palette length.
            var color = DashboardExpenseColors[sliceIndex % DashboardExpenseColors.Length];

            DashboardTopExpenses.Add(new DashboardExpenseSliceViewModel(
                slice.Name,
                slice.Amount,
                percent,
                color,
                pathData));

            // Advancing by the sweep makes each slice start where the previous one ended, so the
            // slices close the full circle.
            startAngle += sweepAngle;
        }
    }

    private void RefreshDashboardOwingCards(ReportData reportData, DateTime referenceDate)
    {
        // ACCREC invoices feed the receivables card and ACCPAY invoices feed the payables card,
        // each with its own accent colour.
        DashboardReceivables = BuildDashboardOwing(reportData, "ACCREC", "Invoices Owing", "#3B82F6", referenceDate);
        DashboardPayables = BuildDashboardOwing(reportData, "ACCPAY", "Accounts Payable", "#F59E0B", referenceDate);
    }

    private void RefreshDashboardBankAccounts(ReportData reportData, DateTime trailingStart, DateTime currentEnd)
    {
        var bankSummary = _bankSummaryService.Build(reportData, DateKey(trailingStart), DateKey(currentEnd), string.Empty);
        DashboardBankNetLabel = FormatDashboardCurrency(bankSummary.Totals.Net);
        // A negative net is shown red and zero or positive green.
        DashboardBankNetBrush = bankSummary.Totals.Net < 0 ? "#EF4444" : "#10B981";

        // Keeps at most six accounts with the largest absolute movement. Ties sort by ordinal
        // name, so the order is repeatable.
        foreach (var account in bankSummary.Accounts
                     .OrderByDescending(account => Math.Abs(account.Net))
                     .ThenBy(account => account.AccountName, StringComparer.Ordinal)
                     .Take(6))
        {
            DashboardBankAccounts.Add(new DashboardBankAccountViewModel(
                account.AccountName,
                account.Net));
        }
    }

    private void BuildCashFlowGeometries(IReadOnlyList<DashboardCashFlowPointViewModel> points)
    {
        // Both series share one scale. DefaultIfEmpty keeps Max from throwing when there are no
        // points.
        var maxAmount = points
            .SelectMany(point => new[] { point.MoneyIn, point.MoneyOut })
            .DefaultIfEmpty(0)
            .Max();

        // A non-positive maximum becomes 1 so that ScaleChartY never divides by zero; all-zero
        // data then sits on the baseline.
        if (maxAmount <= 0)
        {
            maxAmount = 1;
        }

        DashboardCashFlowScaleTop = FormatDashboardCurrency(maxAmount);
        DashboardCashFlowScaleMid = FormatDashboardCurrency(maxAmount / 2);

        var inPoints = new List<(double X, double Y)>();
        var outPoints = new List<(double X, double Y)>();

        for (var index = 0; index < points.Count; index++)
        {
            // Points spread evenly from x=42 to x=724; a single point sits at 383. Example: five
            // points land at 42, 212.5, 383, 553.5 and 724.
            var x = 42 + (points.Count == 1 ? 341 : 682d * index / (points.Count - 1));
            // A value equal to the maximum maps to y=18, and zero maps to y=218.
            var inY = ScaleChartY(points[index].MoneyIn, maxAmount, 18, 200);
            var outY = ScaleChartY(points[index].MoneyOut, maxAmount, 18, 200);
            inPoints.Add((x, inY));
            outPoints.Add((x, outY));
        }

        DashboardCashInLineGeometry = BuildLinePath(inPoints);
        DashboardCashOutLineGeometry = BuildLinePath(outPoints);
        // Baseline 218 is the chart bottom (18 + 200), so the filled areas drop to the same y that
        // zero values use.
        DashboardCashInAreaGeometry = BuildAreaPath(inPoints, 218);
        DashboardCashOutAreaGeometry = BuildAreaPath(outPoints, 218);
    }

    /// <summary>
    /// Returns the latest parseable date among journals, invoices and bank transactions, or null
    /// when none is found. Callers can use it as "today" for the data.
    /// </summary>
    private static DateTime? DiscoverDashboardReferenceDate(ReportData reportData)
    {
        var dates = new List<DateTime>();
        AddReportDates(reportData, dates, "Journals", "JournalDate");
        AddReportDates(reportData, dates, "Invoices", "Date");
        AddReportDates(reportData, dates, "BankTransactions", "Date");

        return dates.Count == 0 ? null : dates.Max();
    }

    private static void AddReportDates(ReportData reportData, List<DateTime> dates, string tableName, string fieldName)
    {
        if (!reportData.Tables.TryGetValue(tableName, out var table))
        {
            return;
        }

        foreach (var row in table.Rows)
        {
            // Text before any 'T' is kept, so a date-time value contributes only its date part.
            // Rows whose value does not parse are skipped.
            var date = ParseIsoDate(Value(row, fieldName).Split('T')[0]);
            if (date.HasValue)
            {
                dates.Add(date.Value);
            }
        }
    }

    /// <summary>
    /// Totals the open balance of one invoice type. Only AUTHORISED, AUTHORIZED or OVERDUE statuses
    /// count, compared in upper case. A missing Invoices table yields an all-zero card.
    /// </summary>
    private static DashboardOwingViewModel BuildDashboardOwing(ReportData reportData, string invoiceType, string title, string accentBrush, DateTime referenceDate)
    {
        if (!reportData.Tables.TryGetValue("Invoices", out var table))
        {
            return new DashboardOwingViewModel(title, 0, 0, 0, accentBrush);
        }

        var totalDue = 0m;
        var overdueDue = 0m;
        var invoiceCount = 0;

        foreach (var row in table.Rows)
        {
            if (!string.Equals(Value(row, "Type"), invoiceType, StringComparison.Ordinal))
            {
                continue;
            }

            var status = Value(row, "Status").ToUpperInvariant();
            if (status != "AUTHORISED" && status != "AUTHORIZED" && status != "OVERDUE")
            {
                continue;
            }

            var amountDue = ParseDashboardAmount(FirstNonEmpty(Value(row, "AmountDue"), Value(row, "Total")));
            // Amounts at or below half a cent are excluded from both the total and the count.
            if (amountDue <= 0.005m)
            {
                continue;
            }

            totalDue += amountDue;
            invoiceCount++;

            var dueDate = ParseIsoDate(Value(row, "DueDate").Split('T')[0]);
            // An invoice counts as overdue by status or by a due date strictly before the
            // reference day. Example: with a reference of the 31st, a due date of the 15th is
            // overdue but a due date of the 31st is not.
            var isOverdue = status == "OVERDUE" || (dueDate.HasValue && dueDate.Value.Date < referenceDate.Date);
            if (isOverdue)
            {
                overdueDue += amountDue;
            }
        }

        return new DashboardOwingViewModel(title, totalDue, invoiceCount, overdueDue, accentBrush);
    }

    /// <summary>
    /// Returns null instead of dividing when the previous value is zero. Dividing by |previous|
    /// keeps the sign as the direction of change: current 150 against previous -100 gives +250.
    /// </summary>
    private static decimal? PercentChange(decimal current, decimal previous)
    {
        if (previous == 0)
        {
            return null;
        }

        return (current - previous) / Math.Abs(previous) * 100m;
    }

    /// <summary>
    /// Strips dollar signs, commas and whitespace, then parses invariantly. Example: "$1,234.50"
    /// becomes 1234.50. Blank or unparseable text becomes 0.
    /// </summary>
    private static decimal ParseDashboardAmount(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        var cleaned = new string(value.Where(ch => ch != '$' && ch != ',' && !char.IsWhiteSpace(ch)).ToArray());
        return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;
    }

    /// <summary>
    /// Flips the value because screen y grows downward. Example: 50 of max 100 with top 18 and
    /// height 200 gives 118.
    /// </summary>
    private static double ScaleChartY(decimal value, decimal maxAmount, double top, double height)
    {
        return top + height - (double)(value / maxAmount) * height;
    }

    private static string BuildLinePath(IReadOnlyList<(double X, double Y)> points)
    {
        // An empty series yields a bare move command, so the bound geometry is still valid markup.
        if (points.Count == 0)
        {
            return "M 0 0";
        }

        var builder = new System.Text.StringBuilder();
        builder.Append(CultureInfo.InvariantCulture, $"M {points[0].X:N2} {points[0].Y:N2}");
        foreach (var point in points.Skip(1))
        {
            builder.Append(CultureInfo.InvariantCulture, $" L {point.X:N2} {point.Y:N2}");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Produces a closed shape: down at the baseline under the first x, along every point, back
    /// down to the baseline under the last x, then closed with Z.
    /// </summary>
    private static string BuildAreaPath(IReadOnlyList<(double X, double Y)> points, double baseline)
    {
        if (points.Count == 0)
        {
            return "M 0 0";
        }

        var builder = new System.Text.StringBuilder();
        builder.Append(CultureInfo.InvariantCulture, $"M {points[0].X:N2} {baseline:N2}");
        foreach (var point in points)
        {
            builder.Append(CultureInfo.InvariantCulture, $" L {point.X:N2} {point.Y:N2}");
        }

        builder.Append(CultureInfo.InvariantCulture, $" L {points[^1].X:N2} {baseline:N2} Z");
        return builder.ToString();
    }

    private static string BuildDonutSlicePath(double centerX, double centerY, double outerRadius, double innerRadius, double startAngle, double sweepAngle)
    {
        // A full 360-degree sweep would make the arc's start and end coincide, and an arc between
        // identical points draws nothing. Clamping to 359.9 keeps a single-slice ring visible.
        if (sweepAngle >= 359.9)
        {
            sweepAngle = 359.9;
        }

        var endAngle = startAngle + sweepAngle;
        var outerStart = PolarPoint(centerX, centerY, outerRadius, startAngle);
        var outerEnd = PolarPoint(centerX, centerY, outerRadius, endAngle);
        var innerStart = PolarPoint(centerX, centerY, innerRadius, startAngle);
        var innerEnd = PolarPoint(centerX, centerY, innerRadius, endAngle);
        // The large-arc flag is needed once the sweep exceeds a half circle, otherwise the
        // renderer picks the shorter arc.
        var largeArc = sweepAngle > 180 ? 1 : 0;

        // Traces the outer arc clockwise (sweep flag 1), then a line inward to the inner end. It
        // returns along the inner arc counter-clockwise (flag 0) and closes, giving a ring
        // segment.
        return string.Create(CultureInfo.InvariantCulture, $"M {outerStart.X:N2} {outerStart.Y:N2} A {outerRadius:N2} {outerRadius:N2} 0 {largeArc} 1 {outerEnd.X:N2} {outerEnd.Y:N2} L {innerEnd.X:N2} {innerEnd.Y:N2} A {innerRadius:N2} {innerRadius:N2} 0 {largeArc} 0 {innerStart.X:N2} {innerStart.Y:N2} Z");
    }

    private static (double X, double Y) PolarPoint(double centerX, double centerY, double radius, double angleDegrees)
    {
        var radians = angleDegrees * Math.PI / 180d;
        // Standard polar-to-Cartesian conversion. On a y-down canvas, increasing angles move
        // clockwise.
        return (centerX + (radius * Math.Cos(radians)), centerY + (radius * Math.Sin(radians)));
    }

    private static string DateKey(DateTime date)
    {
        // Dates become yyyy-MM-dd keys, which is the form the report services are called with
        // here.
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static string FormatDashboardCurrency(decimal value)
    {
        // Shows whole dollars with thousands separators and the minus before the symbol. Example:
        // -1234.56 becomes "-$1,235".
        return value < 0
            ? "-$" + Math.Abs(value).ToString("N0", CultureInfo.InvariantCulture)
            : "$" + value.ToString("N0", CultureInfo.InvariantCulture);
    }

    private void UpdateWorkspaceMetrics(ReportData reportData)
    {
        // Writes directly into four fixed slots by index, so WorkspaceMetrics must already hold at
        // least four entries.
        WorkspaceMetrics[0].Value = reportData.TableCount.ToString("N0");
        WorkspaceMetrics[0].Note = "Imported sections available";
        WorkspaceMetrics[1].Value = CurrentViewTotalRowCount(reportData).ToString("N0");
        WorkspaceMetrics[1].Note = "Non-duplicated records in current view";

        if (reportData.Tables.TryGetValue("Attachments", out var attachments))
        {
            // Counts attachment rows in the current view rather than all imported rows.
            WorkspaceMetrics[2].Value = CurrentViewRows("Attachments", attachments).Count.ToString("N0");
            WorkspaceMetrics[2].Note = "Attachment rows found; folder not linked";
        }
        else
        {
            WorkspaceMetrics[2].Value = "0";
            WorkspaceMetrics[2].Note = "No attachment rows found";
        }

        WorkspaceMetrics[3].Value = "Encrypted";
        WorkspaceMetrics[3].Note = "SQLCipher workspace saved locally";
    }

    private void PopulateSections(ReportData reportData)
    {
        // The selected name is captured before Sections is cleared, so the same section can be
        // reselected after the rebuild.
        var selectedName = _selectedSection?.Name;
        Sections.Clear();

        var loaded = reportData.Tables
            .Where(pair => !SpecialExploreTables.Contains(pair.Key))
            .Select(pair => new SectionSummaryViewModel(
                pair.Key,
                CurrentViewRows(pair.Key, pair.Value).Count,
                pair.Value.Headers.Count,
                pair.Value.PiiColumns.Count > 0,
                false))
            .ToList();

        if (IsMissingSectionsListVisible)
        {
            // Placeholders, marked missing with zero counts, are added only for expected sections
            // that are not already loaded, so a name never appears twice.
            var loadedNames = loaded.Select(section => section.Name).ToHashSet(StringComparer.Ordinal);
            loaded.AddRange(ExpectedXeroSections
                .Where(section => !SpecialExploreTables.Contains(section))
                .Where(section => !loadedNames.Contains(section))
                .Select(section => new SectionSummaryViewModel(section, 0, 0, false, true)));
        }

        // Display names are ordered case-insensitively, so loaded tables and placeholders
        // interleave alphabetically.
        foreach (var section in loaded.OrderBy(section => section.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            Sections.Add(section);
        }

        // Fallback order is the previous selection if it is still available, then Invoices, then
        // the first available section.
        var nextSection = Sections.FirstOrDefault(section => string.Equals(section.Name, selectedName, StringComparison.Ordinal) && section.IsAvailable)
            ?? Sections.FirstOrDefault(section => section.Name == "Invoices")
            ?? Sections.FirstOrDefault(section => section.IsAvailable);

        if (nextSection is not null)
        {
            SelectSection(nextSection);
        }
        else
        {
            // With nothing to select, paging and filtered rows are reset before the table view
            // refreshes, so no stale rows remain.
            _selectedSection = null;
            _currentPageIndex = 0;
            _currentFilteredRows = Array.Empty<IReadOnlyDictionary<string, string>>();
            RefreshSelectedTable(false, false);
        }
    }

    private void RefreshOrganisationDetailsSurface(ReportData reportData)
    {
        OrganisationDetailFields.Clear();
        OrganisationDetailsSummary = "Organisation information extracted from the XeroOrganisation element in the XML backup.";

        // Only the first row of the table is used. An empty or absent table leaves the field list
        // empty.
        if (!reportData.Tables.TryGetValue("OrganisationDetails", out var table) || table.Rows.Count == 0)
        {
            OrganisationDetailsSummary = "No organisation data found in this workspace.";
            return;
        }

        var row = table.Rows[0];
        var piiHeaders = table.PiiColumns.ToHashSet(StringComparer.Ordinal);

        foreach (var header in PreferredOrganisationHeaders(table.Headers))
        {
            var formatted = FormatOrganisationValue(row, header, piiHeaders);
            // Headers whose formatted value is blank are skipped. Each kept field is flagged when
            // its header is in the table's PII column list.
            if (string.IsNullOrWhiteSpace(formatted))
            {
                continue;
            }

            OrganisationDetailFields.Add(new RecordFieldViewModel(DisplayHeaderLabel(header), formatted, piiHeaders.Contains(header)));
        }

        var organisationName = FirstNonEmpty(
            Value(row, "XeroOrganisationName"),
            Value(row, "OrganisationName"),
            Value(row, "LegalName"));

        // The organisation name prefixes the summary when one is found; otherwise the generic
        // sentence is kept.
        OrganisationDetailsSummary = string.IsNullOrWhiteSpace(organisationName)
            ? "Organisation information extracted from the XeroOrganisation element in the XML backup."
            : organisationName + " organisation information extracted from the XeroOrganisation element in the XML backup.";
    }

    private void RefreshGardeVoMetadataSurface(ReportData reportData)
    {
        // Both collections and their visibility flags are reset first, so every exit path leaves
        // consistent state.
        GardeVoManifestFields.Clear();
        GardeVoMetadataSnapshots.Clear();
        HasGardeVoManifestFields = false;
        HasGardeVoMetadataSnapshots = false;

        // More than one timeline label switches the wording to batch provenance.
        var expectedSnapshots = _snapshotObservations.Select(item => item.Label).ToList();
        GardeVoMetadataSummary = expectedSnapshots.Count > 1
            ? $"Batch provenance for {expectedSnapshots.Count:N0} imported snapshots. Snapshot rows are shown separately from manifest/datapack metadata."
            : "Backup provenance and GardeVo data.";

        if (!reportData.Tables.TryGetValue("GardeVoMetadata", out var table) || table.Rows.Count == 0)
        {
            GardeVoManifestSummary = expectedSnapshots.Count > 1
                ? "No GardeVoMetadata XML element was found. This workspace still has snapshot provenance from the batch import timeline."
                : "No GardeVoMetadata XML element was found in this backup.";

            // Without a metadata table, snapshot rows are synthesised from the batch timeline
            // labels, with placeholder columns.
            foreach (var snapshot in expectedSnapshots)
            {
                GardeVoMetadataSnapshots.Add(new GardeVoMetadataSnapshotViewModel(snapshot, "Discovered from batch timeline", "-", "-", "-", "Timeline"));
            }

            HasGardeVoMetadataSnapshots = GardeVoMetadataSnapshots.Count > 0;
            return;
        }

        // Snapshot provenance headers are excluded here because those values are listed per row
        // below.
        var manifestHeaders = table.Headers.Where(header => !IsSnapshotProvenanceHeader(header)).ToList();
        // Only the last row supplies manifest values; rows with blank values for a header add no
        // field.
        var latestMetadata = table.Rows[^1];
        foreach (var header in manifestHeaders)
        {
            var value = Value(latestMetadata, header);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            GardeVoManifestFields.Add(new RecordFieldViewModel(DisplayHeaderLabel(header), FormatBoolean(value)));
        }

        HasGardeVoManifestFields = GardeVoManifestFields.Count > 0;
        GardeVoManifestSummary = HasGardeVoManifestFields
            ? "Fields embedded by GardeVo in the XML metadata element. Snapshot provenance is listed below."
            : "This workspace exposes snapshot provenance, but no separate manifest/datapack fields were persisted in the imported data.";

        foreach (var row in table.Rows)
        {
            // The snapshot label falls back from _snapshot to the completed time, then to the
            // started time.
            var snapshot = FirstNonEmpty(Value(row, "_snapshot"), Value(row, "BackupCompletedUtc"), Value(row, "BackupStartedUtc"));
            var firstSeen = Value(row, "_firstSeen");
            var change = FirstNonEmpty(Value(row, "_changeType"), Value(row, "Change"));
            var versions = FirstNonEmpty(Value(row, "_versions"), Value(row, "Versions"));
            var completed = Value(row, "BackupCompletedUtc");
            var library = Value(row, "BackupLibraryId");
            // Rows carrying a library id are labelled "Library" plus that id; the others get a
            // generic label.
            var id = string.IsNullOrWhiteSpace(library) ? "GardeVoMetadata" : "Library " + library;

            GardeVoMetadataSnapshots.Add(new GardeVoMetadataSnapshotViewModel(
                string.IsNullOrWhiteSpace(snapshot) ? "Snapshot provenance row" : snapshot,
                string.IsNullOrWhiteSpace(firstSeen) ? "First seen not recorded" : "First seen " + firstSeen,
                string.IsNullOrWhiteSpace(change) ? "-" : FormatBoolean(change),
                string.IsNullOrWhiteSpace(versions) ? "-" : versions,
                string.IsNullOrWhiteSpace(completed) ? "-" : completed,
                id));
        }

        HasGardeVoMetadataSnapshots = GardeVoMetadataSnapshots.Count > 0;
    }
}
