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
	/// <summary>
	/// Each reversal filter below refilters the list as soon as its value changes.
	/// </summary>
	[ObservableProperty]
	private string _reversalOrder = "Oldest first";

	partial void OnReversalOrderChanged(string value) => FilterReversals();

	[ObservableProperty]
	private bool _unresolvedReversalsOnly;

	partial void OnUnresolvedReversalsOnlyChanged(bool value) => FilterReversals();

	[ObservableProperty]
	private string _reversalJournalKind = "All reversals";

	partial void OnReversalJournalKindChanged(string value) => FilterReversals();

	[ObservableProperty]
	private string _reversalSource = "All sources";

	partial void OnReversalSourceChanged(string value) => FilterReversals();

	[ObservableProperty]
	private DateTime? _reversalFrom;

	partial void OnReversalFromChanged(DateTime? value) => FilterReversals();

	[ObservableProperty]
	private DateTime? _reversalTo;

	partial void OnReversalToChanged(DateTime? value) => FilterReversals();

	[ObservableProperty]
	private string _reversalSearch = "";

	partial void OnReversalSearchChanged(string value) => FilterReversals();
	partial void OnReversalSideChanged(string value)
	{
		_reviewerAnchor = null;
		LoadReversalEvidenceAsync();
	}
	partial void OnReversalScopeChanged(string value) => LoadReversalEvidenceAsync();

	partial void OnSelectedReversalChanged(ReversalListItem value)
	{
		// The anchor is cleared before evidence reloads, so one reversal's anchor is never carried
		// over to the next.
		_reviewerAnchor = null;
		// OfType drops a null Original or Other, so a finding with one journal shows one line.
		SelectedReversalDetails = value is null ? "" : string.Join("\n",
			new[] { value.Finding.Original, value.Finding.Other }.OfType<AuditJournal>()
				.Select(DescribeJournal));
		// A finding with no saved review falls back to "Unreviewed" below.
		var existing = value is null ? null : _reviews.Reviews.GetValueOrDefault(value.Finding.Key);
		ReversalReview = existing?.Disposition ?? "Unreviewed";
		// The review note is blanked while PII is hidden, even when a note is stored.
		ReversalReviewNote = IsPiiVisible ? existing?.Note ?? "" : "";
		// The property change handler runs only when the value actually differs. If the side was
		// not already Automatic, OnReversalSideChanged also starts an evidence load for this
		// selection.
		ReversalSide = "Automatic";
		LoadReversalEvidenceAsync();
	}

	/// <summary>
	/// Each snapshot-audit option below refreshes the audit page as soon as it changes.
	/// </summary>
	[ObservableProperty]
	private string _snapshotAuditSearch = "";

	partial void OnSnapshotAuditSearchChanged(string value) => RefreshAuditPage(true);

	[ObservableProperty]
	private string _snapshotAuditLayout = "Changes for one date";

	partial void OnSnapshotAuditLayoutChanged(string value) => RefreshAuditPage(true);

	[ObservableProperty]
	private string _snapshotAuditSection = "All sections";

	partial void OnSnapshotAuditSectionChanged(string value) => RefreshAuditPage(true);

	[ObservableProperty]
	private bool _includeNewAuditRecords;

	partial void OnIncludeNewAuditRecordsChanged(bool value) => RefreshAuditPage(true);

	[ObservableProperty]
	private DateTimeOffset? _bankUpdateFrom;

	partial void OnBankUpdateFromChanged(DateTimeOffset? value) => RefreshAuditPage(true);

	[ObservableProperty]
	private DateTimeOffset? _bankUpdateTo;

	partial void OnBankUpdateToChanged(DateTimeOffset? value) => RefreshAuditPage(true);

	[ObservableProperty]
	private string _snapshotAuditStart = "Earliest available";

	partial void OnSnapshotAuditStartChanged(string value) => RefreshAuditPage(true);

	[ObservableProperty]
	private string _snapshotAuditEnd = "Latest available";

	partial void OnSnapshotAuditEndChanged(string value) => RefreshAuditPage(true);

	[ObservableProperty]
	private string _snapshotAuditKind = "All changes";

	partial void OnSnapshotAuditKindChanged(string value) => RefreshAuditPage(true);

	[ObservableProperty]
	private string _snapshotHistoryTiming = "Scheduled data dates";

	partial void OnSnapshotHistoryTimingChanged(string value) => RefreshAuditPage(true);

	[ObservableProperty]
	private SnapshotAuditEntry _selectedSnapshotAuditEntry;
	partial void OnSelectedSnapshotAuditEntryChanged(SnapshotAuditEntry value)
	{
		SnapshotAuditDetail = value is null ? "" :
			$"{value.Record} · {value.Section}\nObserved in {value.Observation}\n{value.Kind}  {value.Field}\n{value.Before} → {value.After}" + (value.EventDate.Length > 0 ? "\nSource event date " + value.EventDate : "");
		// The summary above is still set when this returns. Only the version list and record
		// history need a loaded audit, a record key, and the bank-updates view being hidden.
		if(value is null || IsBankUpdatesVisible || _snapshotAudit is null || value.RecordKey.Length==0) return;
		// IndexOf returns -1 when the chosen label is not among AuditSnapshotChoices. With -1,
		// every known snapshot lies after the start.
		var selectedFrom=AuditSnapshotChoices.ToList().IndexOf(SnapshotAuditStart);
		var selectedTo=AuditSnapshotChoices.ToList().IndexOf(SnapshotAuditEnd);
		var versions=_currentBatchTimeline?.GetValueOrDefault(value.Section)?.GetValueOrDefault(value.RecordKey);
		if(versions is not null)
		{
			// The baseline is the last version observed at or before the selected start. A
			// snapshot that is missing from _snapshotPositions gets position -1, so it always
			// counts as at or before the start. Example: versions at positions 0, 2 and 5 with
			// start 3 and end 5 give the one at 2 as the baseline, and the one at 5 as in the
			// period.
			var baseline=versions.LastOrDefault(v=>_snapshotPositions.GetValueOrDefault(v.Snapshot,-1)<=selectedFrom);
			SnapshotAuditDetail+="\n\nObserved versions";
			foreach(var version in versions)
			{
				var position=_snapshotPositions.GetValueOrDefault(version.Snapshot,-1);
				// The baseline label wins over the period label. The period excludes its start and
				// includes its end. A position of -1 makes ElementAtOrDefault return null, so that
				// line begins with an empty snapshot name.
				SnapshotAuditDetail+="\n"+AuditSnapshotChoices.ElementAtOrDefault(position)+" · "+version.ChangeType+(version==baseline?" · Period baseline":position>selectedFrom&&position<=selectedTo?" · In selected period":"");
			}
		}
		var versionsForRecord=_snapshotAudit.Changes.Where(e=>e.Section==value.Section&&e.RecordKey==value.RecordKey);
		// This lists every change for the record in the loaded audit, whatever period is selected.
		SnapshotAuditDetail+="\n\nRecord history across all imported snapshots\n"+string.Join("\n",versionsForRecord.Select(e=>$"{e.Observation} · {e.Kind} · {e.Field} · {e.Before} → {e.After} {e.EventDate}"+(e.SourceReportedEdit?" · Source-reported edit; intermediate values unavailable":"")));
	}



	[ObservableProperty]
	private NavigationItemViewModel? _selectedNavigationItem;

	[RelayCommand]
	private void SelectNavigationItem(NavigationItemViewModel? item)
	{
		// A null item leaves the current selection unchanged.
		if (item is null)
		{
			return;
		}

		SelectedNavigationItem = item;
	}

	[RelayCommand]
	private void ToggleHeaderTheme() => ThemeMode = ThemeMode == "Dark" ? "Light" : "Dark";

	[RelayCommand]
	private void ToggleGreyscaleMode() => GreyscaleMode = GreyscaleMode == "Off" ? "On" : "Off";

	[RelayCommand]
	private void ToggleForensicMode() => ForensicMode = ForensicMode == "Off" ? "On" : "Off";

	[RelayCommand]
	private void TogglePiiVisibility() => IsPiiVisible = !IsPiiVisible;

	[RelayCommand]
	private async Task ShowSettingsAsync(CancellationToken cancellationToken)
	{
		try
		{
			// Settings open only after the update check finishes. If the check throws, the error
			// is logged and settings are not opened.
			await UpdateService.CheckForUpdatesAsync();

			OpenManagedContent(
				"Settings",
				"Settings",
				CreateSettingsDocument(),
				CreateSettingsView());
		}
		catch (Exception exception)
		{
			AppLog.Write("Update check while opening settings", exception);
		}
	}

	[RelayCommand]
	private void ShowHelp() => OpenManagedContent("Help", "Help", CreateHelpDocumentFromGardeVo(), CreateInstructionsTabView());

	[RelayCommand]
	private void ShowFeatures() => OpenManagedContent("Features", "Features", CreateFeaturesDocument(), CreateFeaturesTabView());

	[RelayCommand]
	private void ShowFeedback()
	{
		AppFeatureFlags.Load();
		// Flags are reloaded each time, so the status reflects the current flag state whenever
		// Feedback opens.
		var status = AppFeatureFlags.AreEnabled
			? "In development features are available in this secured environment."
			: "Submitting is disabled until an approved new release reports this version as incompatible.";

		var document = """
# Feedback

## Send feedback

You can submit feedback through the GardeVo WordPress form or your approved helpdesk/support process. Please include the QuareVik App version, operating system, and description of the bug.

Submitting feedback is disabled unless the update check opens a new release that reports this installed version as incompatible or otherwise requires support follow-up.

GardeVo MetaData status: STATUS_PLACEHOLDER

## Update notices

Create a file named InTestversionnotice.txt beside the executable to show an icon or events with this or other shared-drive updates. Define the notice in NotificationCatalogue.xml; the file shows its id and optional technical tooltip. The banner clears if the file is removed or the definition is deleted.
An empty catalogue shows no message; a non-empty catalogue with a missing file shows a fallback. Set UpdateNoticeRemoved="true" to suppress only the manual notice.
""".Replace("STATUS_PLACEHOLDER", status);

		OpenManagedContent("Feedback", "Documentation", document, CreateDocumentationView("Feedback", document));
	}

	[RelayCommand]
	private void RecordBug()
	{
		AppFeatureFlags.Load();
		var document = "Improve your experience with GardeVo and the GardeVo Nexus App\n\nPlease report bugs and route-planning issues through your normal GardeVo/QuareVik support route. Include the QuareVik App version and, when relevant, the workflow or field that was affected.\n\nBug-reporting status: " + (AppFeatureFlags.AreEnabled ? "Bug reporting is available in this secured environment." : "Reporting is disabled until an approved new release reports this installed version as incompatible.");

		OpenManagedContent("Improve your experience with GardeVo and the GardeVo Nexus App", "Support", document, CreateSupportView(document));
	}






	[RelayCommand]
	private void OpenNavigationKeyFromMenu(string? key)
	{
		// Blank or whitespace keys are ignored, and the menu callback is not invoked.
		if (string.IsNullOrWhiteSpace(key))
		{
			return;
		}

		SelectNavigationKeyFromMenu?.Invoke(key);
	}

	[RelayCommand]
	private void UndoLastAction()
	{
		// Fixed workspace tabs are never closed by undo. They fall through to the organisation-tab
		// step or to menu navigation. The Contains check keeps a stale ActiveManagedContent from
		// being removed.
		if (ManagedContentTabs.Contains(ActiveManagedContent) && ActiveManagedContent?.Key is not "Organisation" and not "ImportAudits" and not "DataQuality" and not "Exceptions" and not "Draft" and not "ManagementReports" and not "Assurance")
		{
			ManagedContentTabs.Remove(ActiveManagedContent);
			// Focus moves to the last remaining tab, not to the one opened before the closed tab.
			ActiveManagedContent = ManagedContentTabs.Count == 0 ? null : ManagedContentTabs[^1];
			return;
		}

		if (ActiveManagedContent?.Key == "Organisation")
		{
			var currentIndex = OrganisationSettingsTabs.IndexOf(SelectedOrganisationTab);
			// This steps back one tab and wraps around. With 4 tabs, index 0 goes to 3. An unknown
			// selection (IndexOf -1) goes to 2. This assumes at least one organisation tab,
			// because a count of zero divides by zero.
			SelectedOrganisationTab = OrganisationSettingsTabs[(currentIndex - 1 + OrganisationSettingsTabs.Count) % OrganisationSettingsTabs.Count];
			return;
		}

		// DataQuality goes to Dashboard, Exceptions and Draft go to Operations, and Assurance goes
		// to Reporting. ImportAudits, ManagementReports and no active tab all go to Configuration.
		SelectNavigationKeyFromMenu?.Invoke(ActiveManagedContent?.Key == "DataQuality"
			? "Dashboard"
			: ActiveManagedContent?.Key == "Exceptions"
				|| ActiveManagedContent?.Key == "Draft"
				? "Operations"
				: ActiveManagedContent?.Key == "Assurance"
					? "Reporting"
					: "Configuration");
	}

	[RelayCommand]
	private void QuitApplication()
	{
		// Outside a classic desktop lifetime, quit does nothing.
		if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			desktop.Shutdown();
		}
	}

	[RelayCommand]
	private void OpenExploreSearch() => RequestExploreFocus?.Invoke();

	[RelayCommand]
	private void OpenOrganisationDetails() => NavigateToManaged("Organisation");

	[RelayCommand]
	private void OpenGardeVoMetadata()
	{
		// An empty organisation name shows "Setup pending" instead of an empty name and id.
		var organisationTitle = OrganisationName.Length == 0
			? "Setup pending"
			: $"{OrganisationName} ({OrganisationId})";

		var registrationText = SourceVendorStatus is null
			? "GardeVo registration status is shown here when the current machine is configured."
			: $"Source vendor: {SourceVendor}\nSource version: {SourceVendorVersion}\nSource friendly name: {SourceVendorFriendlyName} (not security-approval evidence)\nSource ID: {SourceVendorId}\nSource workstation ID: {SourceVendorWorkstationCode}\nSource organisation: {SourceVendorOrganisation}\nSource database file: {SourceVendorDatabaseFile}\nSource database directory: {SourceVendorDatabaseDirectory}\nSource database modified: {(SourceVendorDatabaseLastWrite is null ? "Not detected" : SourceVendorDatabaseLastWrite.Value.LocalDateTime.ToString("dd/MM/yyyy HH:mm"))}\nControl-C encryption key: {SourceVendorMasterKey}\nRecorded status: {(SourceVendorIsRegistered == true ? "Source vendor appears mobile/enrolled" : SourceVendorIsRegistered == false ? "No mobile registration detected" : "Not detected")} · {SourceVendorStatus}\nSource registration/sign-in time: {(SourceVendorSignInTime is null ? "Not detected" : SourceVendorSignInTime.Value.LocalDateTime.ToString("dd/MM/yyyy HH:mm"))}\nVerification evidence: {SourceVendorEvidenceSource}";

		var metadataText = DetectedMetadataEncoding is null
			? "Database encoding will appear here after a GardeVo import."
			: $"{DetectedMetadataEncoding}\nConfidence: {DetectedMetadataEncodingConfidence}\nDetector: {DetectedMetadataEncodingSource}";

		// This is an exact comparison with the unavailable message. Only that message is shown
		// without the explanatory preface.
		var languageHealthText = DashboardLanguageHealth == "Language information is not available for this environment."
			? DashboardLanguageHealth
			: "GardeVo does not store a user-facing application language in the shared settings table. QuareVik and app-to-app links use neutral codes, so local buttons, help topics, update notes, and URL templates remain translatable recovery presentation. GardeVo evidence values are preserved exactly.\n" + DashboardLanguageHealth;

		var document = $"""
# GardeVo MetaData

## GardeVo identity

- Vendor file name: {SourceVendorFileDisplay}
- Vendor reported: {SourceVendorVersionDisplay}
- Source vendor name: {SourceVendor}
- Source friendly name: {SourceVendorFriendlyName}
- Source ID: {SourceVendorId}
- Source workstation ID: {SourceVendorWorkstationCode}
- Source vendor organisation: {SourceVendorOrganisation}
- GardeVo encryption key: {SourceVendorMasterKey}
- GardeVo database file: {SourceVendorDatabaseFile}
- GardeVo database directory: {SourceVendorDatabaseDirectory}
- GardeVo database modified: {(SourceVendorDatabaseLastWrite is null ? "Not detected" : SourceVendorDatabaseLastWrite.Value.LocalDateTime.ToString("dd/MM/yyyy HH:mm"))}

## Organisation

{organisationTitle}

## Registration evidence

{registrationText}

Status: {Registration?.GardeVoRegisteredStatus ?? (IsVendorRegistered ? "Recorded as registered" : "Not recorded")}
Machine context: {Registration?.GardeVoRegisteredMachine ?? "Not recorded"}

## Source-provided encoding

GardeVo does not store connection encoding.
QuareVik records the metadata as staged, detected, and reviewed before it is trusted.

{metadataText}

## Language / localisation

{languageHealthText}

## Engineering references

- GardeVo.QuareVik.App/Controls/MetadataDiagnosticsView.axaml
- GardeVo.QuareVik.App/Services/GardeVoEnvironment.cs
- GardeVo.QuareVik.App/ViewModels/MainWindowViewModel.cs
""";

		OpenManagedContent("GardeVo Metadata", "Support", document, CreateSourceMetadataView());
	}

	[RelayCommand]
	private async Task OpenRegistrationUrlAsync()
	{
		if (AppLinkRegistrationUrl is null)
		{
			return;
		}

		// UseShellExecute lets .NET open the URL with the system's default handler. When the URL
		// is not actionable, the editor is filled instead and nothing is launched.
		if (AppLinkRegistrationUrl.IsActionable)
		{
			var startInfo = new ProcessStartInfo(AppLinkRegistrationUrl.ActionableUrl) { UseShellExecute = true };
			Process.Start(startInfo);
			SelectedWindowMenuTab = "App State";
			SaveUiPreferencesAsync();
			return;
		}

		// A blank last value falls back to the install default.
		AppLinkRegistrationUrlEditor = string.IsNullOrWhiteSpace(AppLinkRegistrationUrl.LastValue) ? AppLinkRegistrationUrl.DefaultValue : AppLinkRegistrationUrl.LastValue;
		// Doubled braces print literal {code} and {name} in the status text.
		AppLinkSettingsStatus = $"Copy or edit the {AppLinkRegistrationUrl.DisplayName} URL below. Use {{code}} and {{name}} where the handoff URL needs the selected items.";
		SelectedWindowMenuTab = "App State";
	}

	[RelayCommand]
	private async Task OpenGardeVoHomeUrlAsync()
	{
		if (AppLinkGardeVoHomeUrl is null)
		{
			return;
		}

		if (AppLinkGardeVoHomeUrl.IsActionable)
		{
			var startInfo = new ProcessStartInfo(AppLinkGardeVoHomeUrl.ActionableUrl) { UseShellExecute = true };
			Process.Start(startInfo);
			SelectedWindowMenuTab = "App State";
			SaveUiPreferencesAsync();
			return;
		}

		AppLinkGardeVoHomeUrlEditor = string.IsNullOrWhiteSpace(AppLinkGardeVoHomeUrl.LastValue) ? AppLinkGardeVoHomeUrl.DefaultValue : AppLinkGardeVoHomeUrl.LastValue;
		AppLinkSettingsStatus = $"Copy or edit the {AppLinkGardeVoHomeUrl.DisplayName} URL below. Use {{code}} and {{name}} where the handoff URL needs the selected items.";
		SelectedWindowMenuTab = "App State";
	}

	[RelayCommand]
	private async Task CopyRegistrationUrlAsync()
	{
		var url = AppLinkRegistrationUrl?.ExternalUrl ?? "";
		if (string.IsNullOrWhiteSpace(url))
		{
			// A null link and an empty URL get different guidance.
			BrowserHandoffStatus = AppLinkRegistrationUrl is null
				? "Register GardeVo is one placeholder name for several GardeVo registration links. Use the link-management view to add the relevant URL without changing this copy workflow."
				: "No Register GardeVo URL is configured yet. Use the link-management view to add one on this machine only.";
			return;
		}

		// The status reports whether IsActionable held, so a copied URL may still contain
		// unresolved placeholders.
		await PersistenceDialogs.CopyTextToClipboard(url); BrowserHandoffStatus = $"Register GardeVo URL copied. {(AppLinkRegistrationUrl?.IsActionable == true ? "URL accepted for manual testing." : "URL placeholders were not resolved.")}";
	}

	[RelayCommand]
	private async Task CopySourceXmlAsync()
	{
		if (SelectedBatch is null)
		{
			SourceXmlExportStatus = "Select an import first. Copy sends the selected record's original GardeVo XML to the clipboard.";
			return;
		}

		// An empty record kind is treated as "Emails" for the lookup and the status text.
		var selectedKind = SelectedRecordKind.Length == 0 ? "Emails" : SelectedRecordKind;
		var query = new RecordQuery
		{
			Page = 1,
			PageSize = 1,
			Kind = selectedKind,
			Search = SelectedRecordKey
		};
		var page = await _importRepository.GetRecordsAsync(SelectedBatch.ImportBatchId, query);
		// Search is a filter, so the one-row page is used only on an exact key match. Otherwise
		// the active version for this kind is tried, then any version with the key regardless of
		// kind.
		var version = page.Records.FirstOrDefault(r => r.RecordKey == SelectedRecordKey)
			?? await _importRepository.GetActiveRecordVersionAsync(SelectedBatch.ImportBatchId, selectedKind, SelectedRecordKey)
			?? await _importRepository.GetRecordVersionAsync(SelectedBatch.ImportBatchId, SelectedRecordKey);
		if (version is null)
		{
			SourceXmlExportStatus = "Select a record before copying source XML.";
			return;
		}

		try
		{
			await PersistenceDialogs.CopyTextToClipboard(version.SourceXml);
			SourceXmlPreview = version.SourceXml;
			SourceXmlExportStatus = $"Copied {selectedKind} {SelectedRecordKey}, import batch {SelectedBatch.ImportBatchId}, SHA256 {version.SourceSha256}.";
		}
		catch (Exception exception)
		{
			SourceXmlExportStatus = $"Could not copy source XML to the clipboard: {exception.Message}";
		}
	}

	[RelayCommand]
	private async Task ExportSourceXmlAsync(CancellationToken cancellationToken)
	{
		if (SelectedBatch is null)
		{
			SourceXmlExportStatus = "Select an import first. Export writes the selected record's original GardeVo XML as a file.";
			return;
		}

		var selectedKind = SelectedRecordKind.Length == 0 ? "Emails" : SelectedRecordKind;
		var query = new RecordQuery
		{
			Page = 1,
			PageSize = 1,
			Kind = selectedKind,
			Search = SelectedRecordKey
		};
		var page = await _importRepository.GetRecordsAsync(SelectedBatch.ImportBatchId, query);
		var version = page.Records.FirstOrDefault(r => r.RecordKey == SelectedRecordKey)
			?? await _importRepository.GetActiveRecordVersionAsync(SelectedBatch.ImportBatchId, selectedKind, SelectedRecordKey)
			?? await _importRepository.GetRecordVersionAsync(SelectedBatch.ImportBatchId, SelectedRecordKey);
		if (version is null)
		{
			SourceXmlExportStatus = "Select a record before exporting source XML.";
			return;
		}

		var stamp = Modules.DataExport.GetExportFileStamp();
		// Time records that IsWagesFromOfficeTimeRecord accepts are written without metadata.
		var wagesFromOffice = selectedKind == "Time" && IsWagesFromOfficeTimeRecord(version.RecordKey);
		var includeMetadata = !wagesFromOffice;
		var exportDirectory = Modules.ReportExport.GetUserExportDirectory(client => client.CreateOriginalRecordXmlExportDirectory(stamp));
		var exportPath = Path.Combine(exportDirectory, $"GardeVo-{Modules.ReportExport.SafeSmallFileName(selectedKind)}-{Modules.ReportExport.SafeSmallFileName(version.RecordKey)}-{stamp}.xml");

		ClientExport? clientExport = null;
		if (CurrentClient is not null)
		{
			// The export is staged before the file is written, so its id can be embedded in the
			// XML. Without a client, 0 is passed instead.
			clientExport = await _clientExportRepository.StageAsync(CurrentClient.ClientId,
				$"{selectedKind} {version.RecordKey} original XML", "OriginalRecordXml", exportPath,
				UserIdentity.GetStatus().DisplayIdentity, cancellationToken);
		}

		if (!string.IsNullOrWhiteSpace(exportDirectory))
		{
			// The provenance file goes in the parent of the export directory, not beside the XML.
			WriteProvenanceFileIfMissing(Path.GetDirectoryName(exportDirectory));
		}

		await Modules.ReportExport.WriteOriginalXmlRecordExportAsync(exportPath, selectedKind, SelectedBatch, version, clientExport?.ClientExportId ?? 0, includeMetadata, cancellationToken);

		// Only the version actually marked in storage patches the loaded list. A null result
		// leaves the list unchanged.
		var exportedVersion = await _importRepository.MarkRecordExportedAsync(SelectedBatch.ImportBatchId,
			version.SourceRecordKind, version.RecordKey, UserIdentity.GetStatus().DisplayIdentity, exportPath, cancellationToken);
		if (exportedVersion is not null)
		{
			PatchExportedRecord(exportedVersion);
		}

		SourceXmlExportStatus = $"WROTE {selectedKind} XML to {exportPath}. This is source XML, not a SQL table or database query.";
		if (clientExport is not null)
		{
			// This is reached only after the write and the mark both succeed. An exception earlier
			// leaves the staged export uncompleted.
			await _clientExportRepository.CompleteAsync(clientExport.ClientExportId, cancellationToken);
			RefreshDeliverablesView();
		}

		// A failure to open Explorer is added to the status. The written file and the completed
		// export stay as they are.
		try
		{
			OpenFileLocation(exportPath);
		}
		catch (Exception exception)
		{
			SourceXmlExportStatus += $" The file was written, but Windows Explorer could not be opened automatically: {exception.Message}";
		}
	}

	[RelayCommand]
	private void SaveAppLinkSettings()
	{
		SaveUiPreferencesAsync();

		if (AppLinkRegistrationUrl is not null)
		{
			// A URL is kept only if it contains both {code} and {name}, in any letter case.
			// Otherwise the editor silently reverts to the saved value. Preferences were already
			// saved above either way.
			if (AppLinkRegistrationUrlEditor.Trim() is var registrationUrl && registrationUrl.Contains("{code}", StringComparison.OrdinalIgnoreCase) && registrationUrl.Contains("{name}", StringComparison.OrdinalIgnoreCase))
			{
				AppLinkRegistrationUrl.SaveLocalOverride(registrationUrl);
			}
			else
			{
				AppLinkRegistrationUrlEditor = AppLinkRegistrationUrl.SavedValue;
			}
		}

		if (AppLinkGardeVoHomeUrl is not null)
		{
			if (AppLinkGardeVoHomeUrlEditor.Trim() is var gardeVoHomeUrl && gardeVoHomeUrl.Contains("{code}", StringComparison.OrdinalIgnoreCase) && gardeVoHomeUrl.Contains("{name}", StringComparison.OrdinalIgnoreCase))
			{
				AppLinkGardeVoHomeUrl.SaveLocalOverride(gardeVoHomeUrl);
			}
			else
			{
				AppLinkGardeVoHomeUrlEditor = AppLinkGardeVoHomeUrl.SavedValue;
			}
		}

		AppLinkSettingsStatus = AppLinkRegistrationUrl is null
				? "Register GardeVo is one placeholder name for several links. Manage Register GardeVo and similar GardeVo URLs with EnvironmentOverrides.tsv; no default registrar endpoint is assumed."
				: "App links saved locally. Use Open/Copy GardeVo URL to choose a local override or install-default fallback.";
	}

	[RelayCommand]
	private void ResetAppLinkSettings()
	{
		AppLinkRegistrationUrlEditor = AppLinkRegistrationUrl?.DefaultValue ?? GardeVo.QuareVik.Reports.GardeVoLinkCatalogue.DefaultValue("RegisterGardeVo");
		AppLinkGardeVoHomeUrlEditor = AppLinkGardeVoHomeUrl?.DefaultValue ?? GardeVo.QuareVik.Reports.GardeVoLinkCatalogue.DefaultValue("GardeVoHome");
		// Reset stores the default as an explicit local override rather than removing the
		// override.
		AppLinkRegistrationUrl?.SaveLocalOverride(AppLinkRegistrationUrl.DefaultValue);
		AppLinkGardeVoHomeUrl?.SaveLocalOverride(AppLinkGardeVoHomeUrl.DefaultValue);
		AppLinkSettingsStatus = AppLinkRegistrationUrl is null
				? "Register GardeVo is one placeholder name for several links. Install/server defaults are not assumed for this placeholder."
				: "App links reset to the controlled install default. Environment overrides remain separate.";
		SaveUiPreferencesAsync();
	}

	[RelayCommand]
	private void SaveEmailTemplateSettings()
	{
		SaveUiPreferencesAsync();
		// All three placeholders must be present. Otherwise the override is cleared to "" and the
		// default template is shown again.
		if (EmailReplyUrlTemplate.Contains("{customerCode}", StringComparison.OrdinalIgnoreCase) &&
			EmailReplyUrlTemplate.Contains("{ticketId}", StringComparison.OrdinalIgnoreCase) &&
			EmailReplyUrlTemplate.Contains("{threadId}", StringComparison.OrdinalIgnoreCase))
		{
			GardeVo.QuareVik.Reports.GardeVoLinkTemplates.EmailReply.SaveLocalOverride(EmailReplyUrlTemplate);
			EmailNoteTemplateHint = "Email reply URL saved locally.";
		}
		else
		{
			// An empty override is what both the invalid-save path and the reset path write for
			// the email template.
			GardeVo.QuareVik.Reports.GardeVoLinkTemplates.EmailReply.SaveLocalOverride("");
			EmailReplyUrlTemplate = GardeVo.QuareVik.Reports.GardeVoLinkTemplates.EmailReply.DefaultValue;
			EmailNoteTemplateHint = "Invalid URL rejected; class-room email URL restored.";
		}
	}
	[RelayCommand]
	private void ResetEmailTemplateSettings()
	{
		EmailReplyUrlTemplate = GardeVo.QuareVik.Reports.GardeVoLinkTemplates.EmailReply.DefaultValue;
		EmailNoteTemplateHint = "Email reply URL reset to the class-room install default.";
		GardeVo.QuareVik.Reports.GardeVoLinkTemplates.EmailReply.SaveLocalOverride("");
		SaveUiPreferencesAsync();
	}


	[RelayCommand]
	private void ToggleNavigationMenuPin() => IsNavigationMenuPinned = !IsNavigationMenuPinned;

	[RelayCommand]
	private void ToggleNavigationGroup(NavigationGroupViewModel? group)
	{
		// While the menu is pinned, group clicks change nothing.
		if (group is null || IsNavigationMenuPinned)
		{
			return;
		}

		// Clicking the expanded group collapses all groups. Any other click expands only that
		// group.
		SelectedNavigationGroup = group.IsExpanded ? null : group;
	}

	[RelayCommand]
	private void ToggleStorageSummary() => IsStorageSummaryExpanded = !IsStorageSummaryExpanded;

	[RelayCommand]
	private void CloseStorageSummary() => IsStorageSummaryExpanded = false;

	[RelayCommand]
	private void DismissGettingStarted() => IsGettingStartedVisible = false;

	[RelayCommand]
	private void CloseWorkspace()
	{
		var selectedTab = ActiveManagedContent;
		if (selectedTab is not null)
		{
			ManagedContentTabs.Remove(selectedTab);
		}

		// This also resets the active tab when nothing was selected to close.
		ActiveManagedContent = ManagedContentTabs.Count == 0 ? null : ManagedContentTabs[^1];
	}
	[RelayCommand]
	private void PurgeImportedData()
	{
		// Purge only reports that it is disabled, and it removes nothing.
		ReportStatus = "Purging imported data is disabled by architectural governance until it can verify an approved record-count input file for each saved workspace. No local data was removed.";
	}

	[RelayCommand]
	private void AcknowledgePrivacyNotice()
	{
		// The acknowledgement is recorded before the status refresh, so the refreshed status
		// includes it. The notice is hidden last.
		AuthorisationService.RecordPendingAcknowledgement();
		RefreshAcknowledgementStatus();
		FirstLaunchPrivacyNoticeVisible = false;
	}

	[RelayCommand]
	private void SaveAppearancePreferences()
	{
		// SaveNow returns false when saving fails. The font scale is shown with one decimal, for
		// example 1 becomes "1.0".
		ReportStatus = _prefs.SaveNow() ? $"Preferences saved: Font {AppFontScale:F1}."
			: "Preferences could not be saved on this machine.";
	}
}
