/*
 * Supports three parts of the main window: filtering rows in the Explore tables, showing and
 * editing Help articles, and loading journal reversal findings. The Explore helpers keep caches
 * such as searches, actor maps and journal line dates. Each cache is tied by reference to the
 * report data or table it came from and is rebuilt only when that reference changes. Help articles
 * come from the embedded resource, a JSON cache under the app data root, or the configured
 * endpoint. A refresh validates the articles, writes the cache through a temp file and only then
 * publishes them. Reversal loading cancels any earlier run, analyzes off the UI thread, and takes
 * review state from the session or the encrypted workspace.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Storage;
using GardeVo.QuareVik.App.Services;
using GardeVo.QuareVik.Reports;
using Duende.IdentityModel;
using Duende.IdentityModel.OidcClient;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private void RestoreSectionSearch(string section)
    {
        // Remembered searches belong to one report data instance. When the latest report is a
        // different object, every stored search is dropped so that text typed for an older report
        // is not applied to a new one.
        if(!ReferenceEquals(_sectionSearchData,_latestReportData))
        {
            _sectionSearches.Clear();
            _sectionSearchData=_latestReportData;
        }
        // A section with no stored search gets an empty filter.
        TableFilterText=_sectionSearches.GetValueOrDefault(section,"");
    }
    public IReadOnlyList<string>AttachmentStates{get;}
    /// <summary>
    /// Works out which Explore filters apply to the section and rebuilds the list of actor choices.
    /// The actor filter requires IsPiiVisible. For HistoryAndNotes, names come from the User
    /// column. For other sections, names come from the actor map, which is cached against the
    /// section, table and history table.
    /// </summary>
    private void RefreshExploreFilters(string section,TableData table)
    {
        // This is null when the report has no HistoryAndNotes table.
        var history=CurrentReportData.Tables.GetValueOrDefault("HistoryAndNotes");
        HasAmountRange=ExploreSectionFilters.AmountField(section)is not null;
        AmountRangeLabel=section is"Journals"or"ManualJournals"?"Total debits":"Amount";
        HasAttachmentFilter=table.Headers.Contains("HasAttachments");
        HasActorFilter=IsPiiVisible&&(section=="HistoryAndNotes"||ExploreSectionFilters.SupportsActors(section));
        IEnumerable<string> names=Array.Empty<string>();
        if(HasActorFilter&&section=="HistoryAndNotes")
        {
            var areas=HistoryFilterSections.Where(x=>x.IsSelected).Select(x=>x.Name).ToHashSet(StringComparer.Ordinal);
            // When no history areas are listed, every row counts. Otherwise a row counts only if
            // its ParentSection is selected: with areas {Invoices}, a row whose ParentSection is
            // Bills is skipped.
            names=table.Rows.Where(row=>HistoryFilterSections.Count==0||areas.Contains(Value(row,"ParentSection")))
                .Select(row=>Value(row,"User").Trim());
        }
        else if(HasActorFilter)
        {
            if(!ReferenceEquals(table,_actorTable)||!ReferenceEquals(history,_actorHistory)||section!=_actorSection)
            {
                _actors=ExploreSectionFilters.Actors(section,table,history);
                (_actorSection,_actorTable,_actorHistory)=(section,table,history);
            }
            names=_actors.Keys;
        }
        else{_actorTable=null;_actorHistory=null;_actors.Clear();}
        // Blank names are dropped and duplicates removed. An ordinal sort keeps the order stable,
        // so the comparison below detects real changes.
        var options=names.Where(user=>user.Length>0).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal).ToList();
        // The flag stays set while the options and selection change, and finally clears it even if
        // a setter throws.
        _refreshingActorOptions=true;
        try
        {
            // The list is replaced only when its contents differ.
            if(!ActorFilterOptions.SequenceEqual(options))ActorFilterOptions=options;
            // A selected actor that is no longer offered is cleared.
            if(SelectedHistoryActor is not null&&!options.Contains(SelectedHistoryActor))SelectedHistoryActor=null;
        }
        finally{_refreshingActorOptions=false;}
    }
    /// <summary>
    /// Chains the actor, attachment and amount filters as lazy Where clauses. Each filter is
    /// skipped when it does not apply to the section.
    /// </summary>
    private IEnumerable<IReadOnlyDictionary<string,string>>FilterExploreRows(IEnumerable<IReadOnlyDictionary<string,string>>rows,string section)
    {
        // A row passes when any of its record ids is in the set mapped to the selected actor. An
        // actor missing from the map leaves the rows unfiltered.
        if(HasActorFilter&&SelectedHistoryActor is {} user&&_actors.TryGetValue(user,out var ids))
            rows=rows.Where(row=>ExploreSectionFilters.RecordIds(section,row).Any(ids.Contains));
        if(HasAttachmentFilter&&SelectedAttachmentState is"With attachments" or"Without attachments")
        {
            var expected=SelectedAttachmentState=="With attachments";
            // Matching ignores case, so "True" counts as having attachments. Any other state value
            // turns this filter off.
            rows=rows.Where(row=>string.Equals(Value(row,"HasAttachments"),"true",StringComparison.OrdinalIgnoreCase)==expected);
        }
        if(ExploreSectionFilters.AmountField(section)is {} field&&
           (!string.IsNullOrWhiteSpace(TableAmountMinimum)||!string.IsNullOrWhiteSpace(TableAmountMaximum)))
        {
            var min=ExploreSectionFilters.Number(TableAmountMinimum);
            var max=ExploreSectionFilters.Number(TableAmountMaximum);
            // If a bound is typed but does not parse, no rows are returned rather than the bound
            // being ignored; a minimum of "abc" yields an empty table.
            if((min is null&&!string.IsNullOrWhiteSpace(TableAmountMinimum))||(max is null&&!string.IsNullOrWhiteSpace(TableAmountMaximum)))return[];
            // Once a range is active, rows whose amount cannot be read are excluded. Both bounds
            // are inclusive, so min 100 and max 200 keep 100 and 200.
            rows=rows.Where(row=>ExploreSectionFilters.Amount(row,field) is {} value&&
                (min is null||value>=min)&&(max is null||value<=max));
        }
        return rows;
    }
    /// <summary>
    /// Chooses the date used for a row's date-range test. Journal lines borrow their journal's
    /// date, Journals parse their own field as a calendar date, and every other section uses the
    /// UTC calendar day.
    /// </summary>
    private DateTime?ExploreDate(string section,IReadOnlyDictionary<string,string>row,string field)
    {
        if(section=="JournalLines")
        {
            var parent=CurrentReportData.Tables.GetValueOrDefault("Journals");
            // The line-to-date lookup is built lazily and rebuilt only when the Journals table
            // instance changes.
            if(_lineDate is null||!ReferenceEquals(_parentJournalTable,parent))
            {
                _parentJournalTable=parent;
                _lineDate=ExploreSectionFilters.JournalLineDates(parent);
            }
            // A journal line takes the date of its owning journal; a line without
            // one yields null and is excluded from the date range.
            return JournalCalendarDate.Parse(_lineDate(row));
        }
        if(section=="Journals")return JournalCalendarDate.Parse(Value(row,field));
        return UtcCalendarDay(Value(row,field));
    }
    private static DateTime?UtcCalendarDay(string value)
    {
        // DateTimeOffset is instant-based. Compare external timestamps on the same
        // UTC calendar day the workspace/report filters use, independent of host zone.
        if(!DateTimeOffset.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out var parsed))
            return null;
        // A value of 05:00 at offset +10:00 is 19:00 UTC on the previous day, so that earlier day
        // is returned. A value with no offset is read as UTC.
        return parsed.UtcDateTime.Date;
    }
    // The bundled Help articles are embedded in the assembly.
    private static HelpArticle[]LoadBundledPublishedArticles()
    {
        const string resource="GardeVo.QuareVik.App.Data.published-help.json";
        // A missing resource throws, because the app has no other source of bundled Help.
        using var stream=typeof(MainWindowViewModel).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidDataException("Bundled Help articles are missing.");
        // Web defaults match camelCase property names without regard to case.
        return ValidateArticles(JsonSerializer.Deserialize<HelpArticle[]>(stream,new JsonSerializerOptions(JsonSerializerDefaults.Web)));
    }
    /// <summary>
    /// Articles from a package take precedence over published ones, and both are narrowed by the
    /// current Help query.
    /// </summary>
    public IEnumerable<HelpArticle>PublishedArticles=>(_packageArticles??_publishedArticles)
        .Where(article=>MatchesHelp(article.Title,article.Summary,article.Body));
    public IEnumerable<HelpInstructionSectionViewModel>MatchingInstructions=>HelpInstructionSections
        .Where(section=>MatchesHelp(section.Title,section.Body,string.Join(" ",section.Bullets)));
    // Articles and instructions share one search.
    private bool MatchesHelp(params string[]fields)=>fields.Any(s=>s.Contains(HelpQuery.Trim(),StringComparison.OrdinalIgnoreCase));
    private static string HelpCachePath=>Path.Combine(GetAppDataRoot(),"help-articles.json");
    private void LoadHelpCache()
    {
        try
        {
            if(!File.Exists(HelpCachePath))return;
            var cached=JsonSerializer.Deserialize<HelpCache>(File.ReadAllText(HelpCachePath));
            // With no endpoint configured, the cache is accepted and its endpoint adopted. With a
            // different endpoint configured, the cache is silently ignored.
            if(cached is null||HelpEndpoint.Length>0&&HelpEndpoint!=cached.Endpoint)return;
            var articles=ValidateArticles(cached.Articles);
            HelpEndpoint=cached.Endpoint;
            _publishedArticles=articles;
        }
        catch(Exception ex)when(ex is IOException or JsonException or UnauthorizedAccessException or InvalidDataException)
        {
            // On failure the current articles stay in place and only the status text changes.
            HelpArticleStatus="Cached articles could not be loaded. Refresh to retrieve them.";
        }
    }
    private static HelpArticle[]ValidateArticles(HelpArticle[]? articles)
    {
        // One bad article rejects the whole collection. A missing id or title fails, and so does a
        // null summary or body, but an empty summary is allowed.
        if(articles is null||articles.Any(a=>a is null||string.IsNullOrWhiteSpace(a.Id)||
            string.IsNullOrWhiteSpace(a.Title)||a.Summary is null||a.Body is null))
            throw new InvalidDataException("Invalid Help article collection.");
        return articles;
    }
    private Uri ArticleEndpoint()
    {
        // Only an absolute HTTPS address is accepted, except that plain HTTP is allowed for a
        // loopback host. Any user info, query or fragment is rejected.
        if(!Uri.TryCreate(HelpEndpoint.Trim(),UriKind.Absolute,out var uri)||
            uri.Scheme!=Uri.UriSchemeHttps&&(uri.Scheme!=Uri.UriSchemeHttp||!uri.IsLoopback)||
            uri.UserInfo.Length>0||uri.Query.Length>0||uri.Fragment.Length>0)
            throw new InvalidDataException("Enter the HTTPS address of the Help articles endpoint.");
        return uri;
    }
    [RelayCommand]async Task RefreshHelpAsync(CancellationToken cancellationToken)
    {
        try
        {
            // In protected package mode the refresh does nothing and leaves the status unchanged.
            if(IsProtectedPackageMode)return;
            var endpoint=ArticleEndpoint();
            var response=await HelpClient.GetFromJsonAsync<HelpCollection>(endpoint,cancellationToken);
            var articles=ValidateArticles(response?.Articles);
            // A slow fetch must not overwrite an endpoint changed afterwards.
            if(endpoint!=ArticleEndpoint())return;
            // Save before publishing.
            Directory.CreateDirectory(GetAppDataRoot());
            var path=HelpCachePath;
            // A unique temp name per write lets Move with overwrite replace the cache in one step.
            // The finally then removes the temp file if the write or move failed; after a
            // successful move the file is already gone, and File.Delete ignores a missing file.
            var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try
            {
                await File.WriteAllTextAsync(
                    temp,JsonSerializer.Serialize(new HelpCache(endpoint.ToString(),articles)),
                    cancellationToken);
                File.Move(temp,path,true);
            }
            finally{File.Delete(temp);}
            // Because articles are published only after the cache is saved, a failed write keeps
            // the old articles on screen.
            _publishedArticles=articles;
            OnPropertyChanged(nameof(PublishedArticles));
            HelpArticleStatus=$"Loaded {articles.Length} published articles.";
        }
        catch(Exception ex)when(ex is HttpRequestException or IOException or JsonException or
            InvalidDataException or UnauthorizedAccessException or OperationCanceledException)
        {
            // Cancellation also lands here and is reported through the status text.
            HelpArticleStatus="Could not refresh Help. "+ex.Message;
        }
    }
    /// <summary>
    /// The handler is called directly because a toolkit-generated setter runs it only when the
    /// value changes, and here the selection may already be null.
    /// </summary>
    [RelayCommand]void NewHelpArticle(){SelectedHelpArticle=null;OnSelectedHelpArticleChanged(null);}
    [RelayCommand]async Task SaveHelpAsync(CancellationToken cancellationToken)
    {
        try
        {
            if(IsProtectedPackageMode)return;
            var collection=ArticleEndpoint();
            if(string.IsNullOrWhiteSpace(HelpAdminToken)||string.IsNullOrWhiteSpace(DraftTitle)||
                string.IsNullOrWhiteSpace(DraftBody))
                throw new InvalidDataException("Enter an admin token, title and article body.");
            var id=_editingHelpId;
            // A new article is POSTed to the collection. An existing one is PUT to the collection
            // address plus the escaped id, with any trailing slash trimmed first; id "a b" is
            // appended as "a%20b".
            var endpoint=id is null?collection:new Uri(collection.AbsoluteUri.TrimEnd('/')+"/"+Uri.EscapeDataString(id));
            using var request=new HttpRequestMessage(id is null?HttpMethod.Post:HttpMethod.Put,endpoint);
            request.Headers.Add("X-Admin-Token",HelpAdminToken.Trim());
            request.Content=JsonContent.Create(new{title=DraftTitle,summary=DraftSummary,body=DraftBody});
            using var response=await HelpClient.SendAsync(request,cancellationToken);
            response.EnsureSuccessStatusCode();
            // The token is cleared only after a successful save, so a failed attempt keeps it for
            // a retry.
            HelpAdminToken="";
            NewHelpArticle();
            // Refresh failures are reported through the refresh's own status message, not this
            // one.
            await RefreshHelpAsync(cancellationToken);
        }
        catch(Exception ex)when(ex is HttpRequestException or InvalidDataException or
            OperationCanceledException or FormatException)
        {
            HelpArticleStatus="Could not save article. "+ex.Message;
        }
    }
    public IReadOnlyList<string>ReversalCategories{get;}
    public IReadOnlyList<string>ReversalStates{get;}
    public IReadOnlyList<string>ReversalReviews{get;}
    public IReadOnlyList<string>ReversalSides{get;}
    public IReadOnlyList<string>ReversalScopes{get;}
    public IReadOnlyList<string>ReversalJournalKinds{get;}
    public IReadOnlyList<string>ReversalOrderOptions{get;}
    async Task LoadReversalsAsync()
    {
        // Cancels any earlier load; this call owns the new source until the finally releases it.
        _reversalLoad?.Cancel();
        using var operation=new CancellationTokenSource();
        _reversalLoad=operation;
        var token=operation.Token;
        // State is cleared up front, so stale findings are not shown during the load or after an
        // early return.
        _findings=[];_reviewKey="";_reviews=new ReviewState(new Dictionary<string,ReviewEntry>(),new HashSet<string>());SelectedReversal=null;
        ReversalItems=[];
        try
        {
            if(!IsJournalReversalsVisible)return;
            ReversalSummary="Checking journal lines…";
            var data=CurrentReportData;
            // Keep workspace ownership and durable review loading on the UI thread.
            var path=_currentWorkspaceDatabasePath;
            var password=_currentWorkspacePassphrase;
            // The analysis runs off the UI thread and is cancellable, so a new
            // refresh or exit ends a stale scan.
            var (results,fingerprint)=await Task.Run(()=>(
                new JournalReversalService().Analyze(data,token),
                JournalReversalService.DatasetFingerprint(data,token)),token);
            // The scan can finish just as a newer load cancels this one, so the token is checked
            // again before any results are used.
            token.ThrowIfCancellationRequested();
            // The key ties review state to the dataset fingerprint, so reviews match again
            // whenever the same data is analyzed.
            var key="journal-reversals."+fingerprint;
            // Session reviews for this report data come first. Reviews stored in an open workspace
            // override them when the stored value deserializes to a state.
            var reviews=_sessionReviews.TryGetValue(data,out var bySnapshot)
                ?bySnapshot.GetValueOrDefault(key)??new ReviewState(new Dictionary<string,ReviewEntry>(),new HashSet<string>())
                :new ReviewState(new Dictionary<string,ReviewEntry>(),new HashSet<string>());
            if(path is not null&&password is not null)
            {
                await using var store=await EncryptedWorkspaceStore.OpenAsync(path,password,token);
                if(await store.GetSettingAsync(key,token) is {} reviewJson)
                    reviews=JsonSerializer.Deserialize<ReviewState>(reviewJson)??reviews;
            }
            token.ThrowIfCancellationRequested();
            _findings=results;
            // "All sources" comes first, followed by the distinct, non-blank sources in sorted
            // order.
            var sourceOptions=new[]{"All sources"}.Concat(results.Select(r=>r.Original.Source)
                .Where(s=>s.Length>0).Distinct().Order()).ToList();
            ReversalSources=sourceOptions;
            // A previously chosen source that no longer appears falls back to "All sources".
            if(!sourceOptions.Contains(ReversalSource))ReversalSource="All sources";
            _reviews=reviews;
            _reviewKey=key;
            FilterReversals();
        }
        catch(OperationCanceledException)when(token.IsCancellationRequested){}
        catch(Exception ex){if(!token.IsCancellationRequested)ReversalSummary="Could not load journal reversals. "+ex.Message;}
        finally{if(ReferenceEquals(_reversalLoad,operation))_reversalLoad=null;}
    }
    /// <summary>
    /// A null journal shows "—". The journal number is used only when it is non-empty and all
    /// digits; otherwise the one-based index is shown, so Number "A12" at Index 4 gives Section + "
    /// #5".
    /// </summary>
    static string JournalLabel(AuditJournal? journal)=>journal is null?"—":journal.Section+" #"+(journal.Number.Length>0&&journal.Number.All(char.IsDigit)?journal.Number:(journal.Index+1).ToString(CultureInfo.InvariantCulture));
}
