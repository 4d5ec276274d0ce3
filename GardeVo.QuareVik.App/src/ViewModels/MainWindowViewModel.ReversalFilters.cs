/*
 * Wires the reversal and snapshot-audit filter properties to their refresh paths. Reversal filter
 * changes rerun FilterReversals. Side and scope changes reload evidence. Selecting a reversal
 * fills its details and stored review, then reloads evidence. Every snapshot-audit setting calls
 * RefreshAuditPage(true). Selecting an audit entry builds a detail text from the entry, its
 * observed versions in the current batch timeline and its full change history.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using GardeVo.QuareVik.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using System.Collections.Frozen;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
	[ObservableProperty]
	private string reversalOrder = "Oldest first";

	partial void OnReversalOrderChanged(string value) => FilterReversals();

	partial void OnUnresolvedReversalsOnlyChanged(bool value) => FilterReversals();

	[ObservableProperty]
	private string reversalJournalKind = "All reversals";

	partial void OnReversalJournalKindChanged(string value) => FilterReversals();

	[ObservableProperty]
	private string reversalSource = "All sources";

	partial void OnReversalSourceChanged(string value) => FilterReversals();

	partial void OnReversalFromChanged(DateTime? value) => FilterReversals();

	partial void OnReversalToChanged(DateTime? value) => FilterReversals();

	[ObservableProperty]
	private string reversalSearch = "";

	partial void OnReversalSearchChanged(string value) => FilterReversals();
	partial void OnReversalSideChanged(string value)
	{
		// The reviewer anchor belongs to the previous side, so it is cleared before evidence is
		// reloaded for the new one.
		_reviewerAnchor = null;
		LoadReversalEvidenceAsync();
	}
	partial void OnReversalScopeChanged(string value) => LoadReversalEvidenceAsync();

	partial void OnSelectedReversalChanged(ReversalListItem value)
	{
		_reviewerAnchor = null;
		// OfType<AuditJournal>() drops a null Other, so a finding with only an original journal
		// gives a single line.
		SelectedReversalDetails = value is null ? "" : string.Join("\n",
			new[] { value.Finding.Original, value.Finding.Other }.OfType<AuditJournal>()
				.Select(DescribeJournal));
		// Reviews are keyed by finding key. With no selection or no stored review this is null,
		// and the disposition falls back to "Unreviewed".
		var existing = value is null ? null : _reviews.Reviews.GetValueOrDefault(value.Finding.Key);
		ReversalReview = existing?.Disposition ?? "Unreviewed";
		// The stored note is shown only while PII is visible. Otherwise the field is blanked, even
		// if a note exists.
		ReversalReviewNote = IsPiiVisible ? existing?.Note ?? "" : "";
		ReversalSide = "Automatic";
		LoadReversalEvidenceAsync();
	}

	[ObservableProperty]
	private string snapshotAuditSearch = "";

	partial void OnSnapshotAuditSearchChanged(string value) => RefreshAuditPage(true);

	[ObservableProperty]
	private string snapshotAuditLayout = "Changes for one date";

	partial void OnSnapshotAuditLayoutChanged(string value) => RefreshAuditPage(true);

	[ObservableProperty]
	private string snapshotAuditSection = "All sections";

	partial void OnSnapshotAuditSectionChanged(string value) => RefreshAuditPage(true);

	partial void OnIncludeNewAuditRecordsChanged(bool value) => RefreshAuditPage(true);

	partial void OnBankUpdateFromChanged(DateTimeOffset? value) => RefreshAuditPage(true);

	partial void OnBankUpdateToChanged(DateTimeOffset? value) => RefreshAuditPage(true);

	[ObservableProperty]
	private string snapshotAuditStart = "Earliest available";

	partial void OnSnapshotAuditStartChanged(string value) => RefreshAuditPage(true);

	[ObservableProperty]
	private string snapshotAuditEnd = "Latest available";

	partial void OnSnapshotAuditEndChanged(string value) => RefreshAuditPage(true);

	[ObservableProperty]
	private string snapshotAuditKind = "All changes";

	partial void OnSnapshotAuditKindChanged(string value) => RefreshAuditPage(true);

	[ObservableProperty]
	private string snapshotHistoryTiming = "Scheduled data dates";

	partial void OnSnapshotHistoryTimingChanged(string value) => RefreshAuditPage(true);

	partial void OnSelectedSnapshotAuditEntryChanged(SnapshotAuditEntry value)
	{
		// The source event date line is added only when that date string is non-empty.
		SnapshotAuditDetail = value is null ? "" :
			$"{value.Record} · {value.Section}\nObserved in {value.Observation}\n{value.Kind}  {value.Field}\n{value.Before} → {value.After}" + (value.EventDate.Length > 0 ? "\nSource event date " + value.EventDate : "");
		// Version history is built only for snapshot audits, not bank updates. It also needs a
		// loaded audit and an entry tied to a record.
		if(value is null || IsBankUpdatesVisible || _snapshotAudit is null || value.RecordKey.Length==0) return;
		// IndexOf gives -1 when the chosen start or end label is not among the choices.
		var selectedFrom=AuditSnapshotChoices.ToList().IndexOf(SnapshotAuditStart);
		var selectedTo=AuditSnapshotChoices.ToList().IndexOf(SnapshotAuditEnd);
		var versions=_currentBatchTimeline?.GetValueOrDefault(value.Section)?.GetValueOrDefault(value.RecordKey);
		if(versions is not null)
		{
			// The baseline is the last version at or before the start position. A snapshot missing
			// from the positions map counts as -1 and so qualifies. For example, versions at
			// positions 0, 2 and 4, with start 2 and end 4, make 2 the baseline.
			var baseline=versions.LastOrDefault(v=>_snapshotPositions.GetValueOrDefault(v.Snapshot,-1)<=selectedFrom);
			SnapshotAuditDetail+="\n\nObserved versions";
			foreach(var version in versions)
			{
				var position=_snapshotPositions.GetValueOrDefault(version.Snapshot,-1);
				// In that example, 4 is tagged as in the selected period and 0 gets no tag. An
				// unknown position gives a null label, which concatenates as empty text.
				SnapshotAuditDetail+="\n"+AuditSnapshotChoices.ElementAtOrDefault(position)+" · "+version.ChangeType+(version==baseline?" · Period baseline":position>selectedFrom&&position<=selectedTo?" · In selected period":"");
			}
		}
		// The filters are not applied here, so the history lists every change for this section and
		// record key.
		var versionsForRecord=_snapshotAudit.Changes.Where(e=>e.Section==value.Section&&e.RecordKey==value.RecordKey);
		SnapshotAuditDetail+="\n\nRecord history across all imported snapshots\n"+string.Join("\n",versionsForRecord.Select(e=>$"{e.Observation} · {e.Kind} · {e.Field} · {e.Before} → {e.After} {e.EventDate}"+(e.SourceReportedEdit?" · Source-reported edit; intermediate values unavailable":"")));
	}
}
