/*
 * Finds pairs of journals in a report that reverse each other. Analyze reads rows from the
 * "Journals" and "ManualJournals" sections and attaches lines from embedded JSON or from the flat
 * "JournalLines" section. Prepare reduces each journal to line signatures and per-account/tracking
 * totals. Pairs within one section are linked by explicit reversal ids, by exactly opposite
 * signatures, or by near totals through Near. Non-explicit links touching a journal with other
 * links become Ambiguous. DatasetFingerprint separately digests the same sections so that row and
 * column order do not matter.
 */
using GardeVo.QuareVik.Core;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GardeVo.QuareVik.Reports;
public sealed class JournalReversalService
{
    /// <summary>
    /// Field takes the first non-blank of these, and Analyze matches it case-insensitively against
    /// other journals' ids.
    /// </summary>
    static readonly string[]Targets={"ReversalJournalID","ReversalJournalId","ReversedJournalID","ReversalOf","ReversesJournalID","ReversalId","ReversalID","ReversingJournalID","OriginalJournalID","ReversalJournal","ReversedByJournalID"};
    /// <summary>
    /// Returns the trimmed value of the first key with non-whitespace text, else an empty string;
    /// callers treat Length==0 as absent.
    /// </summary>
    static internal string Field(IReadOnlyDictionary<string,string>row,params string[]keys){foreach(var k in keys)if(row.TryGetValue(k,out var v)&&!string.IsNullOrWhiteSpace(v))return v.Trim();return"";}
    /// <summary>
    /// A missing section yields an empty sequence, so callers need no null checks.
    /// </summary>
    static internal IEnumerable<IReadOnlyDictionary<string,string>>Rows(ReportData report,string section)=>report.Tables.TryGetValue(section,out var t)?t.Rows:Array.Empty<IReadOnlyDictionary<string,string>>();
    /// <summary>
    /// Serializing the array as JSON before hashing keeps field boundaries, so ["ab","c"] and
    /// ["a","bc"] hash differently; the result is uppercase hex SHA-256.
    /// </summary>
    static internal string Hash(params string[]fields)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(fields))));
    /// <summary>
    /// Each section seeds the digest with its own name hash, so moving a row to another section
    /// changes the result, while reordering rows or columns does not.
    /// </summary>
    public static string DatasetFingerprint(ReportData data,CancellationToken token=default)
    {
        using var digest=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach(var section in new[]{"Journals","ManualJournals","JournalLines"})
        {
            digest.AppendData(Encoding.UTF8.GetBytes(Hash(section)));
            var rows=new List<string>();
            foreach(var row in Rows(data,section))
            {
                token.ThrowIfCancellationRequested();
                rows.Add(Hash(row.OrderBy(p=>p.Key,StringComparer.Ordinal).SelectMany(p=>new[]{p.Key,p.Value}).ToArray()));
            }
            // Appending row hashes in sorted order is what removes dependence on row order.
            foreach(var row in rows.Order(StringComparer.Ordinal))digest.AppendData(Convert.FromHexString(row));
        }
        return Convert.ToHexString(digest.GetHashAndReset());
    }

    /// <summary>
    /// Embedded lines take precedence over flat rows; present but unparsable or non-array text
    /// gives no lines rather than falling back, which leaves the journal unbalanced.
    /// </summary>
    static IReadOnlyList<IReadOnlyDictionary<string,string>> ReadLines(IReadOnlyDictionary<string,string>row,IEnumerable<IReadOnlyDictionary<string,string>>flat)
    {
        var embedded=Field(row,"JournalLines","ManualJournalLines","ManualJournalLineItems","LineItems");
        if(embedded.Length==0)return flat.ToList();
        try
        {
            using var doc=JsonDocument.Parse(embedded);
            if(doc.RootElement.ValueKind!=JsonValueKind.Array)return Array.Empty<IReadOnlyDictionary<string,string>>();
            // A non-object element makes EnumerateObject throw InvalidOperationException, caught
            // below; nested values become their JSON text.
            return doc.RootElement.EnumerateArray().Select(line=>line.EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value.ToString())).ToList();
        }catch(Exception ex)when(ex is JsonException or InvalidOperationException or ArgumentException)
        {
            return Array.Empty<IReadOnlyDictionary<string,string>>();
        }
    }
    /// <summary>
    /// Invariant parsing with NumberStyles.Number accepts "1,234.50" as 1234.50 but rejects
    /// currency symbols or parentheses, giving null.
    /// </summary>
    static decimal?Money(IReadOnlyDictionary<string,string>row,params string[]keys)=>decimal.TryParse(Field(row,keys),NumberStyles.Number,CultureInfo.InvariantCulture,out var value)?value:null;
    /// <summary>
    /// Debit minus credit, with a missing side counted as zero: Debit 100 gives 100, Credit 40
    /// alone gives -40. Amount columns are used only when neither side exists.
    /// </summary>
    static decimal?Net(IReadOnlyDictionary<string,string>line){var dr=Money(line,"Debit");var cr=Money(line,"Credit");return dr.HasValue||cr.HasValue?(dr??0)-(cr??0):Money(line,"LineAmount","Amount","NetAmount","Value");}
    static string Account(IReadOnlyDictionary<string,string>line)=>Field(line,"AccountID","AccountId","AccountCode","Account").ToUpperInvariant();
    /// <summary>
    /// All Tracking* columns, uppercased and key-sorted; a line without them yields "[]".
    /// </summary>
    static string Dimension(IReadOnlyDictionary<string,string>line){var value=line.Where(p=>p.Key.StartsWith("Tracking",StringComparison.OrdinalIgnoreCase)).OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>new[]{p.Key.ToUpperInvariant(),p.Value.Trim().ToUpperInvariant()});return JsonSerializer.Serialize(value);}
    /// <summary>
    /// Lines sharing this account-plus-tracking key are totalled together in Prepare.
    /// </summary>
    static string Base(IReadOnlyDictionary<string,string>line)=>Hash(Account(line),Dimension(line));
    /// <summary>
    /// With sign -1, a debit of 100 hashes its amounts as "-100.0000", equal to the sign +1 hash of
    /// a matching line credited 100. Missing amounts stay empty regardless of sign.
    /// Tax-classification columns are included, but not ones ending in Amount, Value, Total or
    /// Base.
    /// </summary>
    static string Exact(IReadOnlyDictionary<string,string>line,int sign)
    {
        string Signed(decimal?value,int s)=>value.HasValue?(s*value.Value).ToString("0.0000",CultureInfo.InvariantCulture):"";
        var tax=line.Where(p=>(p.Key.StartsWith("Tax",StringComparison.OrdinalIgnoreCase)||p.Key.StartsWith("VAT",StringComparison.OrdinalIgnoreCase)||p.Key.StartsWith("GST",StringComparison.OrdinalIgnoreCase))&&!new[]{"Amount","Value","Total","Base"}.Any(end=>p.Key.EndsWith(end,StringComparison.OrdinalIgnoreCase))).OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>new[]{p.Key.ToUpperInvariant(),p.Value.Trim().ToUpperInvariant()});
        return Hash(Base(line),JsonSerializer.Serialize(tax),Signed(Net(line),sign),Signed(Money(line,"GrossAmount","Gross","TotalAmount"),sign),Signed(Money(line,"TaxAmount","TaxValue","TaxTotal"),sign));
    }
    sealed record Totals(decimal Net,decimal Gross,decimal Tax);
    /// <summary>
    /// Opposite is Signature with every amount negated, and Bucket is the sorted set of bucket
    /// keys. FxEvidence needs both a currency code and a nonzero rate or foreign amount, while
    /// AnyFx needs either one.
    /// </summary>
    sealed record Prepared(AuditJournal Journal,bool Balanced,string Signature,string Opposite,string Bucket,Dictionary<string,Totals>Totals,decimal Turnover,bool FxEvidence,bool AnyFx);
    static Prepared Prepare(AuditJournal journal)
    {
        var lines=journal.Lines;
        var grouped=lines.GroupBy(Base).ToDictionary(g=>g.Key,g=>new Totals(g.Sum(l=>Net(l)??0),g.Sum(l=>Money(l,"GrossAmount","Gross","TotalAmount")??0),g.Sum(l=>Money(l,"TaxAmount","TaxValue","TaxTotal")??0)));
        var currency=lines.Any(l=>Field(l,"Currency","CurrencyCode","CurrencyID").Length>0);var fx=lines.Any(l=>{var r=Money(l,"ExchangeRate","FxRate","ForeignExchangeRate","ForeignAmount","AmountInCurrency","CurrencyAmount");return r is not null and not 0;});
        // Balanced needs at least one line, an amount and account on every line, and bucket nets
        // summing below 0.005: +100.00 and -99.996 net 0.004 and pass. Sorting makes signatures
        // ignore line order, but duplicate lines still count.
        return new(journal,lines.Count>0&&lines.All(l=>Net(l).HasValue&&Account(l).Length>0)&&Math.Abs(grouped.Values.Sum(g=>g.Net))<.005m,string.Join(",",lines.Select(l=>Exact(l,1)).Order()),string.Join(",",lines.Select(l=>Exact(l,-1)).Order()),string.Join(",",grouped.Keys.Order()),grouped,lines.Sum(l=>Math.Abs(Net(l)??0)),currency&&fx,currency||fx);
    }
    /// <summary>
    /// Only reached for candidates sharing Bucket, so b.Totals holds every key of a.Totals. With an
    /// FX signal, every bucket needs opposite-sign nets whose ratios lie in [0.5, 2] within 1% of
    /// each other: nets 100/-120 and 50/-60 both give 1.2. Otherwise the net tolerance is max(0.02,
    /// 0.05% of net), for example 0.50 on a net of 1000.
    /// </summary>
    static bool Near(Prepared a,Prepared b)
    {
        if(a.AnyFx||b.AnyFx)
        {
            if(!a.FxEvidence&&!b.FxEvidence)return false;
            var ratios=new List<decimal>();
            foreach(var (account,x)in a.Totals)
            {
                var y=b.Totals[account];
                if(x.Net==0||Math.Sign(x.Net)==Math.Sign(y.Net))return false;
                ratios.Add(Math.Abs(y.Net/x.Net));
            }
            return ratios.All(r=>r>=.5m&&r<=2m)&&ratios.Max()-ratios.Min()<=.01m*ratios.Max();
        }
        // A near match without an FX signal is a missed/split posting, not a
        // proven reversal. Keep this tolerance deliberately strict.
        return a.Totals.All(pair=>{var y=b.Totals[pair.Key];return Math.Abs(pair.Value.Net+y.Net)<=Math.Max(.02m,Math.Abs(pair.Value.Net)*.0005m)&&Math.Abs(pair.Value.Tax+y.Tax)<=.02m&&Math.Abs(pair.Value.Gross+y.Gross)<=.02m;});
    }
    public IReadOnlyList<ReversalFinding>Analyze(ReportData data,CancellationToken token=default)
    {
        // Rows without a parent id group under the empty key, which is never looked up because
        // journals without an id get no flat lines.
        var lineLookup=Rows(data,"JournalLines").ToLookup(r=>Field(r,"JournalID","ManualJournalID","JournalId","ParentId"),StringComparer.OrdinalIgnoreCase);
        var entries=new List<Prepared>();
        foreach(var section in new[]{"Journals","ManualJournals"})
        {
            var i=0;
            foreach(var row in Rows(data,section))
            {
                token.ThrowIfCancellationRequested();
                var id=Field(row,"JournalID","ManualJournalID","XeroId","Id");var flat=id.Length>0?lineLookup[id]:Array.Empty<IReadOnlyDictionary<string,string>>();
                // The index counts per section, and Identity uses it for journals lacking an id.
                entries.Add(Prepare(new(section,i++,id,Field(row,"JournalNumber","Number"),Field(row,"JournalDate","Date","DateUTC"),Field(row,"SourceType","SourceJournalType"),row,ReadLines(row,flat))));
            }
        }
        // Exact matching must be linear on production reports. A naive nested
        // loop is O(n²) and was not acceptable for tens of thousands of rows.
        var all=Enumerable.Range(0,entries.Count).ToList();
        var ids=all.Where(i=>entries[i].Journal.Id.Length>0).ToLookup(i=>entries[i].Journal.Id,StringComparer.OrdinalIgnoreCase);
        // Only balanced entries are indexed, keyed with their section, so inferred matches never
        // cross sections and unbalanced journals link only explicitly.
        var exact=all.Where(i=>entries[i].Balanced).ToLookup(i=>(entries[i].Journal.Section,entries[i].Bucket));
        var opposite=all.Where(i=>entries[i].Balanced).ToLookup(i=>(entries[i].Journal.Section,entries[i].Signature));
        const int exactCandidates=100;
        // Bound worst-case work even when every bucket contains many equally
        // plausible opposites.  Ambiguity is reported; it is not silently
        // converted into many expensive pairwise comparisons.
        var links=new Dictionary<(int,int),string>();
        // Pairs are stored as (min,max), so each unordered pair appears once. Explicit overwrites
        // any label, while TryAdd keeps the first inferred label.
        for(var i=0;i<entries.Count;i++)
        {
            token.ThrowIfCancellationRequested();
            // An empty target finds nothing because journals with blank ids were left out of ids.
            var current=entries[i];var target=Field(current.Journal.Record,Targets);
            foreach(var j in ids[target].Where(j=>j!=i))links[(Math.Min(i,j),Math.Max(i,j))]="Explicit";
            if(!current.Balanced)continue;
            // Candidates from opposite take the Exact branch, and those found only by shared
            // bucket go to Near.
            foreach(var j in opposite[(current.Journal.Section,current.Opposite)].Take(exactCandidates).Concat(exact[(current.Journal.Section,current.Bucket)].Take(exactCandidates)).Distinct().Where(j=>j!=i))
            {
                token.ThrowIfCancellationRequested();var other=entries[j];
                if(current.Opposite==other.Signature)links.TryAdd((Math.Min(i,j),Math.Max(i,j)),"Exact");
                else if(Near(current,other))links.TryAdd((Math.Min(i,j),Math.Max(i,j)),"Possible");
            }
        }
        // Degree counts every link, explicit ones included.
        var degree=new int[entries.Count];foreach(var((a,b),_)in links){degree[a]++;degree[b]++;}
        var findings=new List<ReversalFinding>();
        foreach(var((a,b),raw)in links)
        {
            // An explicit link keeps its label even when either journal has other links.
            var status=raw!="Explicit"&&(degree[a]>1||degree[b]>1)?"Ambiguous":raw;findings.Add(Finding(entries[a],entries[b],status));
        }
        // Balanced journals with no link produce no finding at all.
        foreach(var i in all.Where(i=>degree[i]==0&&!entries[i].Balanced))findings.Add(Finding(entries[i],null,"Not assessable"));
        return findings;
    }
    static string Identity(AuditJournal o)=>Hash(o.Section,o.Id.Length==0?$"row-{o.Index}":o.Id);
    static ReversalFinding Finding(Prepared first,Prepared?second,string category)
    {
        var a=first.Journal;var b=second?.Journal;
        // Sorting the identities makes the pair id independent of argument order; a single journal
        // pairs with "".
        var pair=Hash(new[]{Identity(a),b==null?"":Identity(b)}.Order().ToArray());
        var accounts=a.Lines.Concat(b?.Lines??Array.Empty<IReadOnlyDictionary<string,string>>()).Select(Account).Where(s=>s.Length>0).Distinct().Order();
        // A missing second journal counts as incomplete evidence for an explicit link.
        var reason=category switch{
            "Explicit" when !first.Balanced || second?.Balanced!=true=>"Explicit reversal link with incomplete line evidence.",
            "Explicit"=>"Explicit reversal metadata links these journals.",
            "Exact"=>"All accounting lines match with opposite signs.",
            "Ambiguous"=>"Multiple journal pairs qualify. Review the alternatives.",
            "Possible"=>"Account and tracking totals suggest a rounding, split, tax or exchange-rate difference.",
            _=>"Journal lines are missing, unreadable or unbalanced."};
        // The amount is the larger turnover, and the last hash combines the first journal's source
        // with both journals' sorted distinct accounts.
        return new(a,b,category,reason,Math.Max(first.Turnover,second?.Turnover??0),pair,Hash(a.Source,string.Join("|",accounts)));
    }
}
