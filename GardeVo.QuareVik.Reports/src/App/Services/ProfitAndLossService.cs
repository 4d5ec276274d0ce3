/*
 * Builds a profit-and-loss summary from tabular report data by classifying account rows as revenue
 * or expense and summing journal line amounts per account code. Lines come from two places: JSON
 * arrays embedded in each journal row, then a separate JournalLines table. A set of composite line
 * keys built in the first pass keeps the second pass from counting a line twice. Both passes apply
 * the same optional source-type and inclusive date filters. BuildMonthly reruns Build once per
 * calendar-month bucket from GetMonthsInRange, so each month is filtered and totalled on its own.
 */
using System.Globalization;
using System.Text.Json;
using GardeVo.QuareVik.Core;
namespace GardeVo.QuareVik.App.Services;
public sealed class ProfitAndLossService
{
    /// <summary>
    /// An empty filter set passes every source type, and blank dates leave hasDateFilter false, so
    /// this overload covers all data.
    /// </summary>
    public ProfitAndLossResult Build(ReportData reportData)=>Build(reportData,"","",new HashSet<string>(StringComparer.Ordinal));
    public ProfitAndLossResult Build(ReportData reportData,string dateFrom,string dateTo,IReadOnlySet<string> sourceTypeFilter)
    {
        var journals=reportData.Tables.TryGetValue("Journals",out var journalTable)?journalTable.Rows:Array.Empty<IReadOnlyDictionary<string,string>>();
        var journalLines=reportData.Tables.TryGetValue("JournalLines",out var lineTable)?lineTable.Rows:Array.Empty<IReadOnlyDictionary<string,string>>();
        var accounts=BuildAccountMap(reportData);
        // The early result still carries the discovered source types, so callers get filter
        // options even when nothing can be totalled.
        if((journals.Count==0 && journalLines.Count==0)||accounts.Count==0) return ProfitAndLossResult.Empty with{SourceTypes=DiscoverSourceTypes(reportData)};
        var hasDateFilter=!string.IsNullOrWhiteSpace(dateFrom)||!string.IsNullOrWhiteSpace(dateTo);
        // A date that is given but does not parse leaves that bound open while hasDateFilter stays
        // true, so journals are still required to have a parseable date.
        var fromDate=ParseDate(dateFrom)??DateTime.MinValue;
        // The end bound is pushed to the last tick of its day, so journals dated on the end day
        // itself pass the inclusive check.
        var toDate=ParseDate(dateTo)is{} to?to.Date.AddDays(1).AddTicks(-1):DateTime.MaxValue;
        var sourceTypes=DiscoverSourceTypes(reportData);
        var journalMetadata=BuildJournalMetadataMap(journals);
        var totals=new Dictionary<string,MutableProfitAndLossAccount>(StringComparer.Ordinal);
        var seenJournalLines=new HashSet<string>(StringComparer.Ordinal);
        foreach(var journal in journals)
        {
            var journalNumber=Value(journal,"JournalNumber");var date=Value(journal,"JournalDate");var sourceType=Value(journal,"SourceType");
            if(sourceTypeFilter.Count>0 && !sourceTypeFilter.Contains(sourceType))continue;
            // With any date filter active, a journal whose date is missing or unparseable is
            // skipped along with all its embedded lines.
            if(hasDateFilter && (ParseDate(date) is not {} journalDate || journalDate<fromDate || journalDate>toDate))continue;
            foreach(var line in ParseEmbeddedJournalLines(Value(journal,"JournalLines")))
            {
                var accountCode=Value(line,"AccountCode");if(string.IsNullOrWhiteSpace(accountCode))continue;
                // The key uses the parent journal's number and the raw, unparsed amount and
                // description text, matched ordinally on all four parts.
                var lineKey=MakeLineKey(journalNumber,accountCode,Value(line,"NetAmount"),Value(line,"Description"));
                // The key is recorded before AddLine runs, so a line that AddLine drops for an
                // unknown or unclassified account still suppresses its copy in the JournalLines
                // table.
                seenJournalLines.Add(lineKey);
                // The stored copy gains journal context; a non-blank JournalNumber on the embedded
                // line itself wins over the parent's.
                AddLine(totals,accountCode,Value(line,"NetAmount"),accounts,WithValues(line,("JournalNumber",FirstValue(line,["JournalNumber"],journalNumber)),("JournalDate",date),("SourceType",sourceType)));
            }
        }
        foreach(var line in journalLines)
        {
            var accountCode=Value(line,"AccountCode");if(string.IsNullOrWhiteSpace(accountCode))continue;
            // Skips lines already counted from embedded JSON during the first pass.
            var journalNumber=Value(line,"JournalNumber");var lineKey=MakeLineKey(journalNumber,accountCode,Value(line,"NetAmount"),Value(line,"Description"));if(seenJournalLines.Contains(lineKey))continue;
            // A line whose journal number has no journal row gets a blank date and source type,
            // which the line's own columns can still supply through FirstValue.
            journalMetadata.TryGetValue(journalNumber,out var journal);var date=journal?.Date??"";var sourceType=journal?.SourceType??"";
            var rowSourceType=FirstValue(line,["SourceType"],sourceType);
            if(sourceTypeFilter.Count>0 && !sourceTypeFilter.Contains(rowSourceType))continue;
            if(hasDateFilter && (ParseDate(FirstValue(line,["JournalDate"],date)) is not {} journalDate || journalDate<fromDate || journalDate>toDate))continue;
            AddLine(totals,accountCode,Value(line,"NetAmount"),accounts,WithValues(line,("JournalDate",FirstValue(line,["JournalDate"],date)),("SourceType",rowSourceType)));
        }
        var rows=totals.Values.Select(account=>account.ToReportAccount()).ToList();
        // Accounts are ordered by largest amount first, with equal amounts ordered ordinally by
        // name.
        var revenue=rows.Where(row=>row.Category==ProfitAndLossCategory.Revenue).OrderByDescending(row=>row.Amount).ThenBy(row=>row.Name,StringComparer.Ordinal).ToList();
        var expenses=rows.Where(row=>row.Category==ProfitAndLossCategory.Expense).OrderByDescending(row=>row.Amount).ThenBy(row=>row.Name,StringComparer.Ordinal).ToList();
        var revenueTotal=revenue.Sum(row=>row.Amount);var expenseTotal=expenses.Sum(row=>row.Amount);
        // Net profit is revenue minus expenses; for example, revenue 1000 and expenses 400 give
        // 600.
        return new ProfitAndLossResult(revenue,expenses,new ProfitAndLossTotals(revenue.Count,expenses.Count,revenueTotal,expenseTotal,revenueTotal-expenseTotal),sourceTypes);
    }
    public IReadOnlyList<ProfitAndLossMonthlyResult> BuildMonthly(ReportData reportData,string dateFrom,string dateTo,IReadOnlySet<string> sourceTypeFilter)
    {
        // Each month calls Build in full, so every table is reread and every embedded JSON array
        // reparsed once per month.
        return GetMonthsInRange(dateFrom,dateTo).Select(month=>
        {
            var result=Build(reportData,month.From,month.To,sourceTypeFilter);
            return new ProfitAndLossMonthlyResult(month.Label,month.From,month.To,result.Totals.Revenue,result.Totals.Expenses,result.Totals.NetProfit);
        }).ToList();
    }
    public static IReadOnlyList<ProfitAndLossMonthBucket> GetMonthsInRange(string dateFrom,string dateTo)
    {
        // A missing, unparseable or reversed range yields no buckets rather than an error.
        if(ParseDate(dateFrom) is not {} from || ParseDate(dateTo) is not {} to || from>to)return Array.Empty<ProfitAndLossMonthBucket>();
        var months=new List<ProfitAndLossMonthBucket>();
        // The cursor starts on the first of the starting month so it steps in whole months, and
        // the loop stops after 36 buckets.
        for(var cursor=new DateTime(from.Year,from.Month,1);cursor<=to && months.Count<36;cursor=cursor.AddMonths(1))
        {
            var monthStart=new DateTime(cursor.Year,cursor.Month,1);
            var monthEnd=monthStart.AddMonths(1).AddDays(-1);
            // The first and last buckets are clipped to the requested range; a range from the 15th
            // of one month to the 10th two months later gives three buckets, the first starting on
            // the 15th and the last ending on the 10th.
            var rangeFrom=monthStart<from?from:monthStart;
            var rangeTo=monthEnd>to?to:monthEnd;
            // Bounds are written as yyyy-MM-dd, which ParseDate reads back when Build applies
            // them; the label is the month abbreviation and two-digit year.
            months.Add(new ProfitAndLossMonthBucket(cursor.ToString("MMM yy",CultureInfo.InvariantCulture),rangeFrom.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),rangeTo.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)));
        }
        return months;
    }
    /// <summary>
    /// Only the Journals table is read, so a source type that appears only on JournalLines rows is
    /// not offered.
    /// </summary>
    public static IReadOnlyList<string> DiscoverSourceTypes(ReportData reportData)=>reportData.Tables.TryGetValue("Journals",out var table)
        ?table.Rows.Select(row=>Value(row,"SourceType")).Where(value=>!string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).OrderBy(value=>value,StringComparer.Ordinal).ToList()
        :Array.Empty<string>();
    private static void AddLine(Dictionary<string,MutableProfitAndLossAccount> totals,string accountCode,string netAmountText,IReadOnlyDictionary<string,ProfitAndLossAccountInfo> accounts,IReadOnlyDictionary<string,string> line)
    {
        // Lines for codes missing from the Accounts table, or for accounts that are neither
        // revenue nor expense, are dropped without a trace.
        if(!accounts.TryGetValue(accountCode,out var accountInfo)) return;
        if(ClassifyAccount(accountInfo) is not {} category) return;
        if(!totals.TryGetValue(accountCode,out var total))
        {
            // The account code stands in for a blank account name.
            total=new MutableProfitAndLossAccount(accountCode,string.IsNullOrWhiteSpace(accountInfo.Name)?accountCode:accountInfo.Name,accountInfo.Type,accountInfo.Class,category);
            totals[accountCode]=total;
        }
        // An unparseable amount adds zero but still counts toward LineCount and ContributingLines.
        total.Net+=ParseAmount(netAmountText)??0m;
        total.LineCount++;
        total.ContributingLines.Add(line);
    }
    private static ProfitAndLossCategory? ClassifyAccount(ProfitAndLossAccountInfo accountInfo)
    {
        // Upper-casing makes matching case-insensitive. Type is checked before class, so an
        // account that matches both categories is treated as revenue.
        var accountClass=accountInfo.Class.ToUpperInvariant();var type=accountInfo.Type.ToUpperInvariant();
        if(RevenueTypes.Contains(type)||accountClass=="REVENUE")return ProfitAndLossCategory.Revenue;
        if(ExpenseTypes.Contains(type)||accountClass=="EXPENSE")return ProfitAndLossCategory.Expense;
        return null;
    }
    private static Dictionary<string,ProfitAndLossAccountInfo> BuildAccountMap(ReportData reportData)
    {
        var result=new Dictionary<string,ProfitAndLossAccountInfo>(StringComparer.Ordinal);
        if(!reportData.Tables.TryGetValue("Accounts",out var table))return result;
        // A later row with the same code overwrites an earlier one, and rows with a blank code are
        // ignored.
        foreach(var row in table.Rows){var code=Value(row,"Code");if(!string.IsNullOrWhiteSpace(code))result[code]=new ProfitAndLossAccountInfo(Value(row,"Name"),Value(row,"Type"),Value(row,"Class"));}
        return result;
    }
    private static Dictionary<string,JournalMetadata> BuildJournalMetadataMap(IReadOnlyList<IReadOnlyDictionary<string,string>> journals)
    {
        var result=new Dictionary<string,JournalMetadata>(StringComparer.Ordinal);
        foreach(var row in journals)
        {
            var journalNumber=Value(row,"JournalNumber");if(string.IsNullOrWhiteSpace(journalNumber))continue;
            var date=Value(row,"JournalDate");var sourceType=Value(row,"SourceType");
            // For repeated journal numbers, each field keeps its first non-blank value, so a later
            // row can only fill in blanks.
            if(result.TryGetValue(journalNumber,out var existing))result[journalNumber]=existing with{Date=string.IsNullOrWhiteSpace(existing.Date)?date:existing.Date,SourceType=string.IsNullOrWhiteSpace(existing.SourceType)?sourceType:existing.SourceType};
            else result[journalNumber]=new JournalMetadata(date,sourceType);
        }
        return result;
    }
    private static IReadOnlyList<Dictionary<string,string>> ParseEmbeddedJournalLines(string json)
    {
        if(string.IsNullOrWhiteSpace(json))return Array.Empty<Dictionary<string,string>>();
        try
        {
            // A root that is not an array yields no lines, as does malformed JSON through the
            // catch below; elements that are not objects are skipped.
            using var document=JsonDocument.Parse(json);if(document.RootElement.ValueKind!=JsonValueKind.Array)return Array.Empty<Dictionary<string,string>>();
            var rows=new List<Dictionary<string,string>>();
            foreach(var element in document.RootElement.EnumerateArray())
            {
                if(element.ValueKind!=JsonValueKind.Object)continue;
                var row=new Dictionary<string,string>(StringComparer.Ordinal);
                foreach(var property in element.EnumerateObject())row[property.Name]=JsonElementToString(property.Value);
                rows.Add(row);
            }
            return rows;
        }
        catch(JsonException){return Array.Empty<Dictionary<string,string>>();}
    }
    /// <summary>
    /// Numbers keep their raw JSON text so ParseAmount sees the original digits. Nested objects and
    /// arrays become their raw JSON text.
    /// </summary>
    private static string JsonElementToString(JsonElement element)=>element.ValueKind switch
    {
        JsonValueKind.String=>element.GetString()??"",
        JsonValueKind.Number=>element.GetRawText(),
        JsonValueKind.True=>"true",
        JsonValueKind.False=>"false",
        JsonValueKind.Null=>"",
        JsonValueKind.Undefined=>"",
        _=>element.GetRawText()
    };
    private static string MakeLineKey(string journalNumber,string accountCode,string netAmount,string description)=>$"{journalNumber}|{accountCode}|{netAmount}|{description}";
    /// <summary>
    /// The row is copied, so the caller's dictionary is untouched; added pairs overwrite existing
    /// keys.
    /// </summary>
    private static Dictionary<string,string> WithValues(IReadOnlyDictionary<string,string> row,params (string Key,string Value)[] values){var copy=new Dictionary<string,string>(row,StringComparer.Ordinal);foreach(var item in values)copy[item.Key]=item.Value;return copy;}
    /// <summary>
    /// Blank text counts as zero. Dollar signs, commas and whitespace are stripped before parsing,
    /// so "$1,234.50" gives 1234.50 and "-1,200" gives -1200. Any other text that fails to parse
    /// returns null.
    /// </summary>
    private static decimal? ParseAmount(string value){if(string.IsNullOrWhiteSpace(value))return 0m;var filtered=new string(value.Where(ch=>ch is not ('$' or ',') && !char.IsWhiteSpace(ch)).ToArray());return decimal.TryParse(filtered,NumberStyles.Number,CultureInfo.InvariantCulture,out var amount)?amount:null;}
    private static string Value(IReadOnlyDictionary<string,string> row,string key)=>row.TryGetValue(key,out var value)?value:"";
    /// <summary>
    /// Only the text before any 'T' is parsed, so a time part is dropped and the result is always
    /// midnight.
    /// </summary>
    private static DateTime? ParseDate(string value){if(string.IsNullOrWhiteSpace(value))return null;return DateTime.TryParse(value.Split('T')[0],CultureInfo.InvariantCulture,DateTimeStyles.AssumeLocal,out var result)?result.Date:null;}
    private static string FirstValue(IReadOnlyDictionary<string,string> row,IReadOnlyList<string> keys,string fallback="")
    {
        // Blank values are skipped like missing keys, so the fallback is used when every listed
        // key is empty.
        foreach(var key in keys){var value=Value(row,key);if(!string.IsNullOrWhiteSpace(value))return value;}
        return fallback;
    }
    /// <summary>
    /// These are compared against the upper-cased account type.
    /// </summary>
    private static readonly HashSet<string> RevenueTypes=new(StringComparer.Ordinal){"REVENUE","OTHERINCOME","SALES"};
    private static readonly HashSet<string> ExpenseTypes=new(StringComparer.Ordinal){"DIRECTCOSTS","EXPENSE","OVERHEADS","OTHEREXPENSE"};
    private sealed record ProfitAndLossAccountInfo(string Name,string Type,string Class);
    private sealed record JournalMetadata(string Date,string SourceType);
    /// <summary>
    /// Accumulates one account's net amount and its contributing lines while Build runs.
    /// </summary>
    private sealed class MutableProfitAndLossAccount(string Code,string Name,string Type,string AccountClass,ProfitAndLossCategory Category)
    {
        public string Code{get;}=Code;public string Name{get;}=Name;public string Type{get;}=Type;public string AccountClass{get;}=AccountClass;public ProfitAndLossCategory Category{get;}=Category;
        /// <summary>
        /// Net is the raw sum of parsed line amounts; ContributingLines holds each line's augmented
        /// copy in the order it was added.
        /// </summary>
        public decimal Net{get;set;}public int LineCount{get;set;}public List<IReadOnlyDictionary<string,string>>ContributingLines{get;}=[];
        /// <summary>
        /// Amount is Net signed to the account's normal balance: revenue is credit-normal so it
        /// reports -Net, and expense reports Net. A balance opposite to the normal side reports as
        /// negative and reduces its revenue or expense total.
        /// </summary>
        public ProfitAndLossAccount ToReportAccount()=>new(Code,Name,Type,AccountClass,Category,Category==ProfitAndLossCategory.Revenue?-Net:Net,LineCount,ContributingLines);
    }
}
