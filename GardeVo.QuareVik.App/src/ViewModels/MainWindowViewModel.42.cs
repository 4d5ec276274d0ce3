/*
 * Holds the main window's command handlers. They cover link opening, feedback and guide copying,
 * RTF exports, imports, saved-workspace open, rename and delete, attachment browsing and advanced
 * search. Most async commands open a busy scope with `await using`, do their work, and set
 * StatusMessage. On failure they set a short status and pass the exception to
 * ErrorPresenter.ReportAsync instead of letting it escape. Imports follow one path: a file picker
 * gives a local path, the file is parsed according to its extension, then AddOrUpdatePackAsync and
 * HandlePostImportAsync run. Last, an attachment-folder link is offered when the pack has no
 * source or detected folders. Workspace commands share CurrentWorkspaceFilePath and keep the
 * backing recentWorkspaces list and the bound RecentWorkspaces collection changed in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Assets.Strings;
using GardeVo.QuareVik.App.Cloud;
using GardeVo.QuareVik.App.Models;
using GardeVo.QuareVik.App.Platform;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Core.Model;
using GardeVo.QuareVik.Core.Model.Data;
using GardeVo.QuareVik.Core.Parser;
using GardeVo.QuareVik.Export.Pdf;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Sets ThemeColors back to AppearancePreferences.DefaultColors. No other appearance setting is
    /// touched here, and the method is exposed as a generated relay command.
    /// </summary>
    [RelayCommand]
    private void ResetAppearancePreferences()
    {
        ThemeColors = AppearancePreferences.DefaultColors;
    }

    /// <summary>
    /// Treats a record field's value as a web link. NormalizeWebTarget returns null for values it
    /// will not accept, and the command then returns quietly without changing the status. A null
    /// field passes a null value into the normalizer. Any failure while building the Uri or
    /// launching it sets a status and is reported, not rethrown.
    /// </summary>
    [RelayCommand]
    private async Task OpenRecordFieldUrlAsync(RecordFieldViewModel? field)
    {
        try
        {
            var normalized = HyperlinkDetector.NormalizeWebTarget(field?.Value);
            if (normalized is null)
            {
                return;
            }

            // The Uri constructor needs an absolute URI string, so a normalized value it cannot
            // parse throws UriFormatException, which the catch below turns into the status and
            // report.
            await SystemLauncher.LaunchUrlAsync(new Uri(normalized));
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open link.";
            await ErrorPresenter.ReportAsync("Open record link", "Could not open the requested record link.", ex);
        }
    }

    /// <summary>
    /// Follows the same normalize-then-launch flow as the record field link, but takes the value
    /// from a table preview cell and uses table-specific wording in the error report.
    /// </summary>
    [RelayCommand]
    private async Task OpenTablePreviewCellUrlAsync(TablePreviewCellViewModel? cell)
    {
        try
        {
            var normalized = HyperlinkDetector.NormalizeWebTarget(cell?.Value);
            if (normalized is null)
            {
                return;
            }

            await SystemLauncher.LaunchUrlAsync(new Uri(normalized));
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open link.";
            await ErrorPresenter.ReportAsync("Open table link", "Could not open the requested table link.", ex);
        }
    }

    /// <summary>
    /// Puts FeedbackPreview.SuggestedEmail on the clipboard. There is no try/catch here, so a
    /// clipboard failure propagates out of the command instead of being reported.
    /// </summary>
    [RelayCommand]
    private async Task CopyFeedbackEmailAsync()
    {
        await ClipboardService.SetTextAsync(FeedbackPreview.SuggestedEmail);
        StatusMessage = "Copied feedback email address.";
    }

    /// <summary>
    /// Launches FeedbackPreview.PrefilledEmailAddress as a URI. The "Opening" status is set only
    /// after the launcher returns, so a failure shows only the failure message.
    /// </summary>
    [RelayCommand]
    private async Task OpenFeedbackEmailAsync()
    {
        try
        {
            await SystemLauncher.LaunchUrlAsync(new Uri(FeedbackPreview.PrefilledEmailAddress));
            StatusMessage = "Opening feedback email...";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open feedback email.";
            await ErrorPresenter.ReportAsync("Open feedback", "Could not open the feedback email composer.", ex);
        }
    }

    /// <summary>
    /// Copies the diagnostics summary text to the clipboard. Like the email copy, a clipboard error
    /// is not caught here.
    /// </summary>
    [RelayCommand]
    private async Task CopyFeedbackDiagnosticsAsync()
    {
        await ClipboardService.SetTextAsync(FeedbackPreview.DiagnosticsSummary);
        StatusMessage = "Copied diagnostics summary.";
    }

    /// <summary>
    /// Marks the given persona as the only selected one, comparing by reference rather than by
    /// value. For personas A, B and C, choosing B sets A false, B true and C false. A persona that
    /// is not in FeatureGuidePersonas leaves every entry deselected, while the status still names
    /// it.
    /// </summary>
    [RelayCommand]
    private void SelectFeatureGuidePersona(FeatureGuidePersonaViewModel? persona)
    {
        if (persona is null)
        {
            return;
        }

        foreach (var candidate in FeatureGuidePersonas)
        {
            candidate.IsSelected = ReferenceEquals(candidate, persona);
        }

        StatusMessage = $"Guide focused on {persona.RoleName}.";
    }

    /// <summary>
    /// Exports the feature analysis report as RTF. The busy scope opened with `await using` is
    /// disposed on every exit path, including the catch. The Report tab index 4 is selected only
    /// when the export and the open step both succeed.
    /// </summary>
    [RelayCommand]
    private async Task ExportFeatureAnalysisRtfAsync(CancellationToken cancellationToken)
    {
        await using var operation = await busyOperations.BeginAsync("Exporting feature analysis...");

        try
        {
            // Checkout happens before CurrentPack is read for the export. If it throws, no file is
            // written and the catch reports the failure.
            await EnsurePackCheckedOutAsync();
            var outputPath = await ExportService.ExportFeatureAnalysisRtfAsync(CurrentPack, FeatureAnalysisIncludesSections);
            // OpenExportedDocumentIfRequestedAsync returns whether an open was requested.
            // BuildExportStatusMessage words the final status from that flag.
            var openRequested = await OpenExportedDocumentIfRequestedAsync(outputPath, "Saved feature analysis RTF", cancellationToken);

            StatusMessage = BuildExportStatusMessage(openRequested);
            SelectedTabIndex = 4;
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed.";
            await ErrorPresenter.ReportAsync("Report export", "The feature analysis report could not be exported.", ex);
        }
    }

    /// <summary>
    /// Copies the audit sample narratives as text. A null or whitespace result is taken to mean no
    /// search has run, and a prompt is shown instead of copying.
    /// </summary>
    [RelayCommand]
    private async Task CopyAuditExploreNarrativesAsync()
    {
        var text = BuildAuditExploreNarrativeText();
        if (string.IsNullOrWhiteSpace(text))
        {
            StatusMessage = "Run a search first to copy narratives.";
            return;
        }

        await ClipboardService.SetTextAsync(text);
        StatusMessage = "Copied audit sample narratives.";
    }

    /// <summary>
    /// Exports the audit narratives as RTF. The result count is checked before the busy scope
    /// opens, so an empty result returns at once without entering the busy state.
    /// </summary>
    [RelayCommand]
    private async Task ExportAuditExploreNarrativesRtfAsync(CancellationToken cancellationToken)
    {
        if (AuditExploreResults.Count == 0)
        {
            StatusMessage = "Run a search first to export narratives.";
            return;
        }

        await using var operation = await busyOperations.BeginAsync("Exporting audit narratives...");

        try
        {
            await EnsurePackCheckedOutAsync();
            // ToList hands the exporter a separate list of the current results, so later changes
            // to AuditExploreResults do not alter what is being written.
            var outputPath = await ExportService.ExportAuditNarrativesRtfAsync(CurrentPack, AuditExploreResults.ToList());
            var openRequested = await OpenExportedDocumentIfRequestedAsync(outputPath, "Saved audit narratives RTF", cancellationToken);

            StatusMessage = BuildExportStatusMessage(openRequested);
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed.";
            await ErrorPresenter.ReportAsync("Report export", "The audit narrative report could not be exported.", ex);
        }
    }

    /// <summary>
    /// Copies the selected persona's guide as plain text, falling back to the first persona when
    /// none is selected. With no personas at all it returns without copying or changing the status.
    /// </summary>
    [RelayCommand]
    private async Task CopyFeatureGuidePersonaAsync()
    {
        var persona = SelectedFeatureGuidePersona ?? FeatureGuidePersonas.FirstOrDefault();
        if (persona is null)
        {
            return;
        }

        // Output layout for persona "Auditor" with one section "Reports" holding the bullet
        // "Export RTF": the line "Auditor GardeVo DNA Feature Guide", a blank line, "Core context:
        // …", a blank line, "Reports", "- Export RTF", then a blank line.
        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"{persona.RoleName} GardeVo DNA Feature Guide");
        builder.AppendLine();
        builder.AppendLine($"Core context: {persona.Intro}");
        builder.AppendLine();

        foreach (var section in persona.Sections)
        {
            builder.AppendLine($"{section.Header}");
            foreach (var bullet in section.Bullets)
            {
                builder.AppendLine($"- {bullet}");
            }
            builder.AppendLine();
        }

        // TrimEnd removes the blank line and newline left after the last section, so the copied
        // text ends on the last bullet.
        await ClipboardService.SetTextAsync(builder.ToString().TrimEnd());
        StatusMessage = $"Copied the {persona.RoleName} feature guide.";
    }

    /// <summary>
    /// Exports the feature guide as RTF. Unlike the other two exports it does not call
    /// EnsurePackCheckedOutAsync. SelectedFeatureGuidePersona is passed as is, even when null,
    /// along with the full persona list.
    /// </summary>
    [RelayCommand]
    private async Task ExportFeatureGuidePersonaRtfAsync(CancellationToken cancellationToken)
    {
        await using var operation = await busyOperations.BeginAsync("Exporting feature guide...");

        try
        {
            var outputPath = await ExportService.ExportFeatureGuideRtfAsync(CurrentPack, SelectedFeatureGuidePersona, FeatureGuidePersonas);
            var openRequested = await OpenExportedDocumentIfRequestedAsync(outputPath, "Saved feature guide RTF", cancellationToken);

            StatusMessage = BuildExportStatusMessage(openRequested);
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed.";
            await ErrorPresenter.ReportAsync("Report export", "The feature guide could not be exported.", ex);
        }
    }

    /// <summary>
    /// Imports a single RU Quarevik XML file. The flow is: picker, the path overload of
    /// AddOrUpdatePackAsync, post-import handling, then an optional attachment link offer.
    /// </summary>
    [RelayCommand]
    private async Task ImportXmlAsync(CancellationToken cancellationToken)
    {
        await using var operation = await busyOperations.BeginAsync("Opening RU Quarevik XML...");

        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("RU Quarevik XML")
                    {
                        Patterns = ["*.xml"]
                    }
                ]
            });

            // A closed dialog yields an empty list, so FirstOrDefault gives null and the import
            // counts as cancelled. Path.LocalPath turns the picked file URI into a filesystem
            // path.
            var path = files.FirstOrDefault()?.Path.LocalPath;
            if (path is null)
            {
                StatusMessage = "Import cancelled.";
                logger.LogInformation("XML import cancelled before file selection completed.");
                return;
            }

            // This uses the overload that takes a path, while the other import commands parse the
            // file first and pass the parsed result.
            var pack = await AddOrUpdatePackAsync(path, cancellationToken);

            await HandlePostImportAsync(pack, cancellationToken);

            // The attachment link is offered only after post-import handling, and only when both
            // the source folder list and the detected folder list are empty.
            if (!pack.Attachments.SourceFolders.Any() && !pack.Attachments.DetectedFolders.Any())
            {
                await OfferAttachmentRootLinkAsync();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Import failed.";
            await ErrorPresenter.ReportAsync("XML import", "The selected XML file could not be imported.", ex);
        }
    }

    /// <summary>
    /// Loads the sample workspace. It confirms discarding changes, opens the demo, then refreshes
    /// the views. The first record and the Records tab index 1 are selected only when records
    /// exist.
    /// </summary>
    [RelayCommand]
    private async Task LoadDemoWorkspaceAsync(CancellationToken cancellationToken)
    {
        await using var operation = await busyOperations.BeginAsync("Loading sample workspace...");

        try
        {
            await ConfirmDiscardChangesAsync();
            await OpenDemoWorkspaceAsync(cancellationToken);
            await RefreshWorkspaceViewsAsync();

            if (Records.Count > 0)
            {
                SelectedRecord = Records[0];
                SelectedTabIndex = 1;
            }

            // The status is formatted from the loaded pack count and PackManifest.SchemaVersion
            // through the localized format string.
            StatusMessage = L10N.Format(
                Strings.Status_LoadedDemoWorkspaceFormat,
                Packs.Count,
                PackManifest.SchemaVersion);
        }
        catch (Exception ex)
        {
            StatusMessage = Strings.Status_DemoWorkspaceLoadFailed;
            logger.LogError(ex, "Failed to load the demo workspace.");
            await ErrorPresenter.ReportAsync(
                "Sample data",
                "The demo workspace could not be loaded.",
                ex);
        }
    }

    /// <summary>
    /// Opens a saved .nexgenpack workspace. The picker runs before ConfirmDiscardChangesAsync, so
    /// closing the dialog leaves the current workspace untouched and asks nothing.
    /// </summary>
    [RelayCommand]
    private async Task OpenWorkspaceAsync(CancellationToken cancellationToken)
    {
        await using var operation = await busyOperations.BeginAsync("Opening saved workspace...");

        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("GardeVo DNA Workspace")
                    {
                        Patterns = ["*.nexgenpack"]
                    }
                ]
            });

            var path = files.FirstOrDefault()?.Path.LocalPath;
            if (path is null)
            {
                StatusMessage = "Open cancelled.";
                logger.LogInformation("Workspace open cancelled before file selection completed.");
                return;
            }

            await ConfirmDiscardChangesAsync();
            // Steps run in order: open the file, refresh the views, then pick the first record
            // from the refreshed Records collection.
            await OpenWorkspaceFileAsync(path, cancellationToken);
            await RefreshWorkspaceViewsAsync();

            if (Records.Count > 0)
            {
                SelectedRecord = Records[0];
            }

            StatusMessage = L10N.Format(
                Strings.Status_LoadedWorkspaceFormat,
                Path.GetFileName(path),
                Packs.Count);
        }
        catch (Exception ex)
        {
            StatusMessage = "Open failed.";
            logger.LogError(ex, "Failed to open a workspace file.");
            await ErrorPresenter.ReportAsync(
                Strings.Title_OpenWorkspaceFile,
                "The selected workspace file could not be opened.",
                ex);
        }
    }

    /// <summary>
    /// Opens a workspace from the recent list. A null entry returns before the busy scope opens.
    /// </summary>
    [RelayCommand]
    private async Task OpenRecentWorkspaceAsync(RecentWorkspaceViewModel? selectedRecentWorkspace, CancellationToken cancellationToken)
    {
        if (selectedRecentWorkspace is null)
        {
            return;
        }

        await using var operation = await busyOperations.BeginAsync("Opening saved workspace...");

        try
        {
            // A file that no longer exists is removed from both recentWorkspaces and
            // RecentWorkspaces so they stay in step. Nothing is confirmed or opened in that case.
            if (!File.Exists(selectedRecentWorkspace.FilePath))
            {
                recentWorkspaces.Remove(selectedRecentWorkspace);
                RecentWorkspaces.Remove(selectedRecentWorkspace);
                StatusMessage = Strings.Error_RecentWorkspaceFileForgotten;
                return;
            }

            await ConfirmDiscardChangesAsync();
            await OpenWorkspaceFileAsync(selectedRecentWorkspace.FilePath, cancellationToken);
            await RefreshWorkspaceViewsAsync();

            if (Records.Count > 0)
            {
                SelectedRecord = Records[0];
            }

            StatusMessage = L10N.Format(
                Strings.Status_LoadedWorkspaceFormat,
                Path.GetFileName(selectedRecentWorkspace.FilePath),
                Packs.Count);
        }
        catch (Exception ex)
        {
            StatusMessage = "Open failed.";
            logger.LogError(ex, "Failed to open recent workspace {WorkspaceFilePath}.", selectedRecentWorkspace.FilePath);
            await ErrorPresenter.ReportAsync(
                Strings.Title_OpenWorkspaceFile,
                "The selected workspace file could not be opened.",
                ex);
        }
    }

    /// <summary>
    /// Moves the open workspace file to a name chosen in a save dialog. It requires
    /// HasUnsavedWorkspaceContent and a non-blank CurrentWorkspaceFilePath, and both are checked
    /// before the busy scope opens.
    /// </summary>
    [RelayCommand]
    private async Task RenameCurrentWorkspaceAsync(CancellationToken cancellationToken)
    {
        if (!HasUnsavedWorkspaceContent || string.IsNullOrWhiteSpace(CurrentWorkspaceFilePath))
        {
            StatusMessage = "No saved workspace is open.";
            return;
        }

        await using var operation = await busyOperations.BeginAsync("Renaming workspace...");
        // The path is captured once, so every later step works on the path as it was when the
        // command started, even after CurrentWorkspaceFilePath is reassigned further down.
        var currentWorkspaceFilePath = CurrentWorkspaceFilePath;

        try
        {
            if (!File.Exists(currentWorkspaceFilePath))
            {
                throw new FileNotFoundException("The current workspace file could not be found.", currentWorkspaceFilePath);
            }

            // The save dialog is shown through the window's StorageProvider, so a window is
            // required. The start-folder lookup uses the view model's StorageProvider instead.
            var window = ResolveCurrentWindow();
            if (window is null)
            {
                throw new InvalidOperationException("The app window is required before renaming a workspace.");
            }

            var options = new FilePickerSaveOptions
            {
                Title = "Rename saved workspace",
                SuggestedFileName = Path.GetFileName(currentWorkspaceFilePath),
                DefaultExtension = "nexgenpack",
                ShowOverwritePrompt = true,
                FileTypeChoices =
                [
                    new FilePickerFileType("GardeVo DNA Workspace")
                    {
                        Patterns = ["*.nexgenpack"]
                    }
                ]
            };

            // The dialog starts in the folder that holds the current file when that folder exists.
            // Otherwise SuggestedStartLocation stays unset.
            var initialDirectory = Path.GetDirectoryName(currentWorkspaceFilePath);
            if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
            {
                options.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(initialDirectory);
            }

            var file = await window.StorageProvider.SaveFilePickerAsync(options);
            var targetWorkspacePath = file?.Path.LocalPath;
            if (targetWorkspacePath is null)
            {
                StatusMessage = "Rename cancelled.";
                return;
            }

            // Both paths are made absolute and compared ordinally, ignoring case. For example,
            // "C:\Data\a.nexgenpack" and "c:\data\A.nexgenpack" count as the same file, so nothing
            // moves.
            targetWorkspacePath = Path.GetFullPath(targetWorkspacePath);
            if (string.Equals(
                    Path.GetFullPath(currentWorkspaceFilePath),
                    targetWorkspacePath,
                    StringComparison.OrdinalIgnoreCase))
            {
                StatusMessage = "The selected name already matches the current workspace.";
                return;
            }

            // Forces the workspace extension. "budget" becomes "budget.nexgenpack" and
            // "budget.txt" becomes "budget.txt.nexgenpack". "report.NEXGENPACK" is kept unchanged.
            if (!string.Equals(Path.GetExtension(targetWorkspacePath), ".nexgenpack", StringComparison.OrdinalIgnoreCase))
            {
                targetWorkspacePath += ".nexgenpack";
            }

            // The target's parent folder must exist. If it does not, DirectoryNotFoundException
            // goes to the catch and the file stays where it was.
            var targetDirectory = Path.GetDirectoryName(targetWorkspacePath);
            if (string.IsNullOrWhiteSpace(targetDirectory) || !Directory.Exists(targetDirectory))
            {
                throw new DirectoryNotFoundException("The selected save directory could not be found.");
            }

            // File.Move runs on a thread-pool thread. With overwrite set to true it replaces an
            // existing target, which the dialog asked about through ShowOverwritePrompt. The token
            // can only stop the move before it starts. CurrentWorkspaceFilePath and the recent
            // list change only after the move returns.
            await Task.Run(() => File.Move(currentWorkspaceFilePath, targetWorkspacePath, overwrite: true), cancellationToken);
            CurrentWorkspaceFilePath = targetWorkspacePath;
            AddRecentWorkspace(targetWorkspacePath);

            StatusMessage = $"Renamed current workspace to {Path.GetFileName(targetWorkspacePath)}.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Workspace rename failed.";
            logger.LogError(ex, "Failed to rename the current workspace.");
            await ErrorPresenter.ReportAsync(
                "Workspace rename",
                "The current workspace could not be renamed.",
                ex);
        }
    }

    /// <summary>
    /// Moves the file behind a recent entry to a new name. If the open workspace is that same file,
    /// CurrentWorkspaceFilePath is pointed at the new location.
    /// </summary>
    [RelayCommand]
    private async Task RenameRecentWorkspaceAsync(RecentWorkspaceViewModel? selectedRecentWorkspace, CancellationToken cancellationToken)
    {
        if (selectedRecentWorkspace is null)
        {
            return;
        }

        await using var operation = await busyOperations.BeginAsync("Renaming workspace...");

        try
        {
            // As when opening a recent entry, a missing file is forgotten from both lists and
            // nothing is renamed.
            if (!File.Exists(selectedRecentWorkspace.FilePath))
            {
                recentWorkspaces.Remove(selectedRecentWorkspace);
                RecentWorkspaces.Remove(selectedRecentWorkspace);
                StatusMessage = Strings.Error_RecentWorkspaceFileForgotten;
                return;
            }

            var window = ResolveCurrentWindow();
            if (window is null)
            {
                throw new InvalidOperationException("The app window is required before renaming a workspace.");
            }

            var options = new FilePickerSaveOptions
            {
                Title = "Rename recent workspace",
                SuggestedFileName = Path.GetFileName(selectedRecentWorkspace.FilePath),
                DefaultExtension = "nexgenpack",
                ShowOverwritePrompt = true,
                FileTypeChoices =
                [
                    new FilePickerFileType("GardeVo DNA Workspace")
                    {
                        Patterns = ["*.nexgenpack"]
                    }
                ]
            };

            var initialDirectory = Path.GetDirectoryName(selectedRecentWorkspace.FilePath);
            if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
            {
                options.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(initialDirectory);
            }

            var file = await window.StorageProvider.SaveFilePickerAsync(options);
            var targetWorkspacePath = file?.Path.LocalPath;
            if (targetWorkspacePath is null)
            {
                StatusMessage = "Rename cancelled.";
                return;
            }

            targetWorkspacePath = Path.GetFullPath(targetWorkspacePath);
            // The absolute original path is used both as the move source and to check whether the
            // open workspace refers to the file being moved.
            var originalWorkspacePath = Path.GetFullPath(selectedRecentWorkspace.FilePath);
            if (string.Equals(originalWorkspacePath, targetWorkspacePath, StringComparison.OrdinalIgnoreCase))
            {
                StatusMessage = "The selected name already matches that workspace.";
                return;
            }

            if (!string.Equals(Path.GetExtension(targetWorkspacePath), ".nexgenpack", StringComparison.OrdinalIgnoreCase))
            {
                targetWorkspacePath += ".nexgenpack";
            }

            var targetDirectory = Path.GetDirectoryName(targetWorkspacePath);
            if (string.IsNullOrWhiteSpace(targetDirectory) || !Directory.Exists(targetDirectory))
            {
                throw new DirectoryNotFoundException("The selected save directory could not be found.");
            }

            await Task.Run(() => File.Move(originalWorkspacePath, targetWorkspacePath, overwrite: true), cancellationToken);

            // The current path is compared by full path, ignoring case, so a differently spelled
            // path to the same file still matches. CurrentWorkspaceFilePath then names the moved
            // file instead of the old path.
            if (!string.IsNullOrWhiteSpace(CurrentWorkspaceFilePath)
                && string.Equals(Path.GetFullPath(CurrentWorkspaceFilePath), originalWorkspacePath, StringComparison.OrdinalIgnoreCase))
            {
                CurrentWorkspaceFilePath = targetWorkspacePath;
            }

            // AddRecentWorkspace receives the new path after the move.
            AddRecentWorkspace(targetWorkspacePath);
            StatusMessage = $"Renamed recent workspace to {Path.GetFileName(targetWorkspacePath)}.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Workspace rename failed.";
            logger.LogError(ex, "Failed to rename recent workspace {WorkspaceFilePath}.", selectedRecentWorkspace.FilePath);
            await ErrorPresenter.ReportAsync(
                "Workspace rename",
                "The selected workspace could not be renamed.",
                ex);
        }
    }

    /// <summary>
    /// Deletes the open workspace file, forgets its recent entry and returns the app to the start
    /// state. It uses the same guard as the rename of the open workspace.
    /// </summary>
    [RelayCommand]
    private async Task DeleteCurrentWorkspaceAsync(CancellationToken cancellationToken)
    {
        if (!HasUnsavedWorkspaceContent || string.IsNullOrWhiteSpace(CurrentWorkspaceFilePath))
        {
            StatusMessage = "No saved workspace is open.";
            return;
        }

        await using var operation = await busyOperations.BeginAsync("Deleting workspace...");
        var currentWorkspaceFilePath = CurrentWorkspaceFilePath;

        try
        {
            var deletedWorkspaceName = Path.GetFileName(currentWorkspaceFilePath);
            // A file that is already gone is not an error. The remaining steps still run, so the
            // app resets either way.
            if (File.Exists(currentWorkspaceFilePath))
            {
                await Task.Run(() => File.Delete(currentWorkspaceFilePath), cancellationToken);
            }

            // The recent entry is matched by full path, ignoring case. Only the first match is
            // removed, from both lists.
            var existingRecent = recentWorkspaces.FirstOrDefault(workspace =>
                string.Equals(Path.GetFullPath(workspace.FilePath), Path.GetFullPath(currentWorkspaceFilePath), StringComparison.OrdinalIgnoreCase));
            if (existingRecent is not null)
            {
                recentWorkspaces.Remove(existingRecent);
                RecentWorkspaces.Remove(existingRecent);
            }

            // The reset runs in this order: clear the path, clear local pack storage, rebuild
            // collections, refresh the views, then set StartHere with no selected record and tab
            // 0.
            CurrentWorkspaceFilePath = null;
            localPackStorage.ClearAll();
            RebuildWorkspaceCollections();
            await RefreshWorkspaceViewsAsync();
            CurrentWorkspaceState = WorkspaceState.StartHere;
            SelectedRecord = null;
            SelectedTabIndex = 0;
            StatusMessage = $"Deleted current workspace {deletedWorkspaceName}.";
            logger.LogInformation("Deleted current workspace {WorkspaceFilePath}.", currentWorkspaceFilePath);
        }
        catch (Exception ex)
        {
            StatusMessage = "Workspace delete failed.";
            logger.LogError(ex, "Failed to delete the current workspace.");
            await ErrorPresenter.ReportAsync(
                "Workspace delete",
                "The current workspace could not be deleted.",
                ex);
        }
    }

    /// <summary>
    /// Deletes the file behind a recent entry. Unlike the current-workspace delete, a missing file
    /// only forgets the entry and returns with the forgotten message.
    /// </summary>
    [RelayCommand]
    private async Task DeleteRecentWorkspaceAsync(RecentWorkspaceViewModel? selectedRecentWorkspace, CancellationToken cancellationToken)
    {
        if (selectedRecentWorkspace is null)
        {
            return;
        }

        await using var operation = await busyOperations.BeginAsync("Deleting workspace...");

        try
        {
            var deletedWorkspacePath = selectedRecentWorkspace.FilePath;
            if (File.Exists(deletedWorkspacePath))
            {
                await Task.Run(() => File.Delete(deletedWorkspacePath), cancellationToken);
            }
            else
            {
                recentWorkspaces.Remove(selectedRecentWorkspace);
                RecentWorkspaces.Remove(selectedRecentWorkspace);
                StatusMessage = Strings.Error_RecentWorkspaceFileForgotten;
                return;
            }

            // The entry is removed only after File.Delete succeeds. A failed delete keeps the
            // entry and goes to the catch.
            recentWorkspaces.Remove(selectedRecentWorkspace);
            RecentWorkspaces.Remove(selectedRecentWorkspace);

            // When the deleted file is the open workspace, the same reset as the current-workspace
            // delete runs, so the app does not keep showing a workspace whose file is gone.
            if (!string.IsNullOrWhiteSpace(CurrentWorkspaceFilePath)
                && string.Equals(Path.GetFullPath(CurrentWorkspaceFilePath), Path.GetFullPath(deletedWorkspacePath), StringComparison.OrdinalIgnoreCase))
            {
                CurrentWorkspaceFilePath = null;
                localPackStorage.ClearAll();
                RebuildWorkspaceCollections();
                await RefreshWorkspaceViewsAsync();
                CurrentWorkspaceState = WorkspaceState.StartHere;
                SelectedRecord = null;
                SelectedTabIndex = 0;
            }

            StatusMessage = $"Deleted workspace {Path.GetFileName(deletedWorkspacePath)}.";
            logger.LogInformation("Deleted recent workspace {WorkspaceFilePath}.", deletedWorkspacePath);
        }
        catch (Exception ex)
        {
            StatusMessage = "Workspace delete failed.";
            logger.LogError(ex, "Failed to delete recent workspace {WorkspaceFilePath}.", selectedRecentWorkspace.FilePath);
            await ErrorPresenter.ReportAsync(
                "Workspace delete",
                "The selected workspace could not be deleted.",
                ex);
        }
    }

    /// <summary>
    /// Imports one file of any supported kind and picks the parser by extension. A .nexgenpack
    /// opens as a workspace after discard confirmation, and skips post-import handling and the
    /// attachment offer.
    /// </summary>
    [RelayCommand]
    private async Task ImportDataAsync(CancellationToken cancellationToken)
    {
        await using var operation = await busyOperations.BeginAsync("Importing source data...");

        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Source data files")
                    {
                        // The first filter lists every accepted extension together. The filters
                        // that follow let the user narrow the dialog to one kind.
                        Patterns = ["*.xml", "*.txt", "*.csv", "*.ndf", "*.nexgenpack"]
                    },
                    new FilePickerFileType("RU Quarevik XML")
                    {
                        Patterns = ["*.xml"]
                    },
                    new FilePickerFileType("Text List")
                    {
                        Patterns = ["*.txt"]
                    },
                    new FilePickerFileType("CSV")
                    {
                        Patterns = ["*.csv"]
                    },
                    new FilePickerFileType("QuareVik DiagXML")
                    {
                        Patterns = ["*.ndf"]
                    },
                    new FilePickerFileType("GardeVo DNA Workspace")
                    {
                        Patterns = ["*.nexgenpack"]
                    }
                ]
            });

            var path = files.FirstOrDefault()?.Path.LocalPath;
            if (path is null)
            {
                StatusMessage = "Import cancelled.";
                logger.LogInformation("Data import cancelled before file selection completed.");
                return;
            }

            // Path.GetExtension includes the leading dot, as in ".csv". Comparisons ignore case,
            // so ".CSV" also matches.
            var extension = Path.GetExtension(path);
            if (string.Equals(extension, ".nexgenpack", StringComparison.OrdinalIgnoreCase))
            {
                await ConfirmDiscardChangesAsync();
                await OpenWorkspaceFileAsync(path, cancellationToken);

                await RefreshWorkspaceViewsAsync();

                if (Records.Count > 0)
                {
                    SelectedRecord = Records[0];
                }

                StatusMessage = L10N.Format(
                    Strings.Status_PackLoadedFromFileFormat,
                    Path.GetFileName(path),
                    Packs.Count);
                return;
            }

            // Dispatch rules: ".txt" goes to FilesystemTextListParser and ".csv" to X1CsvParser.
            // ".ndf", or an ".xml" that IsX1DiagnosticsXmlFile accepts, goes to
            // DiagnosticsXmlParser. Anything else, including any other ".xml", uses the path
            // overload. For example, "run.ndf" is parsed as diagnostics, while "export.xml"
            // failing the check takes the path overload.
            var pack = string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase)
                ? await AddOrUpdatePackAsync(await FilesystemTextListParser.ParseAsync(path, cancellationToken), cancellationToken)
                : string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase)
                    ? await AddOrUpdatePackAsync(await X1CsvParser.ParseAsync(path, cancellationToken), cancellationToken)
                    : string.Equals(extension, ".ndf", StringComparison.OrdinalIgnoreCase) ||
                      (string.Equals(extension, ".xml", StringComparison.OrdinalIgnoreCase) && IsX1DiagnosticsXmlFile(path))
                        ? await AddOrUpdatePackAsync(await DiagnosticsXmlParser.ParseAsync(path, cancellationToken), cancellationToken)
                    : await AddOrUpdatePackAsync(path, cancellationToken);
            await HandlePostImportAsync(pack, cancellationToken);

            if (!pack.Attachments.SourceFolders.Any() && !pack.Attachments.DetectedFolders.Any())
            {
                await OfferAttachmentRootLinkAsync();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Import failed.";
            await ErrorPresenter.ReportAsync("Data import", "The selected source file could not be imported.", ex);
        }
    }

    /// <summary>
    /// Imports a GardeVo CSV export through GardeVoLegacyCsvParser. Here a .csv is not sent to
    /// X1CsvParser as it is in the general data import.
    /// </summary>
    [RelayCommand]
    private async Task ImportGardeVoAsync(CancellationToken cancellationToken)
    {
        await using var operation = await busyOperations.BeginAsync("Opening GardeVo export...");

        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("GardeVo DNA Data")
                    {
                        Patterns = ["*.csv"]
                    }
                ]
            });

            var path = files.FirstOrDefault()?.Path.LocalPath;
            if (path is null)
            {
                StatusMessage = "Import cancelled.";
                logger.LogInformation("GardeVo import cancelled before file selection completed.");
                return;
            }

            var pack = await AddOrUpdatePackAsync(await GardeVoLegacyCsvParser.ParseAsync(path, cancellationToken), cancellationToken);
            await HandlePostImportAsync(pack, cancellationToken);

            if (!pack.Attachments.SourceFolders.Any() && !pack.Attachments.DetectedFolders.Any())
            {
                await OfferAttachmentRootLinkAsync();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Import failed.";
            await ErrorPresenter.ReportAsync("GardeVo import", "The selected GardeVo export could not be imported.", ex);
        }
    }

    /// <summary>
    /// Imports several files, parsing and adding each one independently. A failing file is recorded
    /// and the loop continues. The command fails only when no file at all could be imported.
    /// </summary>
    [RelayCommand]
    private async Task BatchImportAsync(CancellationToken cancellationToken)
    {
        await using var operation = await busyOperations.BeginAsync("Importing source batch...");

        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = true,
                FileTypeFilter =
                [
                    new FilePickerFileType("Supported source files")
                    {
                        Patterns = ["*.xml", "*.txt", "*.csv", "*.ndf"]
                    },
                    new FilePickerFileType("RU Quarevik XML")
                    {
                        Patterns = ["*.xml"]
                    },
                    new FilePickerFileType("Text List")
                    {
                        Patterns = ["*.txt"]
                    },
                    new FilePickerFileType("CSV")
                    {
                        Patterns = ["*.csv"]
                    },
                    new FilePickerFileType("QuareVik DiagXML")
                    {
                        Patterns = ["*.ndf"]
                    }
                ]
            });

            // Blank paths are dropped, and paths differing only in case are collapsed, so each
            // file is imported once.
            var paths = files
                .Select(file => file.Path.LocalPath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (paths.Count == 0)
            {
                StatusMessage = "Batch import cancelled.";
                logger.LogInformation("Batch import cancelled before file selection completed.");
                return;
            }

            var importedPacks = new List<DataPack>();
            var failures = new List<string>();

            foreach (var path in paths)
            {
                // This check sits outside the per-file try, so a cancel here ends the whole batch
                // through the outer catch. This command undoes none of the packs already added.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var extension = Path.GetExtension(path);
                    PackImport imported;

                    if (string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase))
                    {
                        imported = await FilesystemTextListParser.ParseAsync(path, cancellationToken);
                    }
                    else if (string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        imported = await X1CsvParser.ParseAsync(path, cancellationToken);
                    }
                    else if (string.Equals(extension, ".ndf", StringComparison.OrdinalIgnoreCase) ||
                             (string.Equals(extension, ".xml", StringComparison.OrdinalIgnoreCase) && IsX1DiagnosticsXmlFile(path)))
                    {
                        imported = await DiagnosticsXmlParser.ParseAsync(path, cancellationToken);
                    }
                    else
                    {
                        // Other files go through xmlImportService.ParseAsync, and the parsed
                        // result is added. This differs from the single-file imports, which use
                        // the path overload.
                        imported = await xmlImportService.ParseAsync(path, cancellationToken);
                    }

                    importedPacks.Add(await AddOrUpdatePackAsync(imported, cancellationToken));
                }
                catch (Exception ex)
                {
                    // Each failure is stored as "file name: message" and logged as a warning. Any
                    // exception thrown inside a parser, cancellation included, lands here and
                    // counts as a failure.
                    failures.Add($"{Path.GetFileName(path)}: {ex.Message}");
                    logger.LogWarning(ex, "Failed to import batch source file {PackSourcePath}.", path);
                }
            }

            if (importedPacks.Count == 0)
            {
            // Throwing here sends an all-failed batch to the outer catch, which reports the import
            // as failed.
            throw new InvalidOperationException("None of the selected files could be imported.");
            }

            // If 3 files are picked and 1 fails, the status reads "Imported 2 files with 1
            // failures."; with no failures it reads "Imported 3 files."
            StatusMessage = failures.Count == 0
                ? $"Imported {importedPacks.Count} files."
                : $"Imported {importedPacks.Count} files with {failures.Count} failures.";

            // Only the last successfully imported pack gets HandlePostImportAsync. The attachment
            // link is offered if any imported pack has neither source nor detected folders.
            var lastImportedPack = importedPacks.Last();
            var attachmentLinkRequired = importedPacks.Any(static importedPack =>
                !importedPack.Attachments.SourceFolders.Any() && !importedPack.Attachments.DetectedFolders.Any());

            await HandlePostImportAsync(lastImportedPack, cancellationToken);
            if (attachmentLinkRequired)
            {
                await OfferAttachmentRootLinkAsync();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Import failed.";
            await ErrorPresenter.ReportAsync("Batch import", "The selected source files could not be imported.", ex);
        }
    }

    /// <summary>
    /// Imports GardeVo section CSVs. It requires SelectedImportProfile to equal exactly "GardeVo",
    /// compared ordinally and case-sensitively. The check runs before the busy scope opens, and a
    /// mismatch is reported without an exception.
    /// </summary>
    [RelayCommand]
    private async Task ImportCsvSectionsAsync(CancellationToken cancellationToken)
    {
        if (!string.Equals(SelectedImportProfile, "GardeVo", StringComparison.Ordinal))
        {
            StatusMessage = "Select GardeVo profile.";
            await ErrorPresenter.ReportAsync("GardeVo section import", "Select the GardeVo profile before importing section CSVs.");
            return;
        }

        await using var operation = await busyOperations.BeginAsync("Importing GardeVo sections...");

        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = true,
                FileTypeFilter =
                [
                    new FilePickerFileType("GardeVo section CSVs")
                    {
                        Patterns = ["*.csv"]
                    }
                ]
            });

            var paths = files
                .Select(file => file.Path.LocalPath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (paths.Count == 0)
            {
                StatusMessage = "Section import cancelled.";
                logger.LogInformation("GardeVo section import cancelled before file selection completed.");
                return;
            }

            // The parser receives every picked path together with CurrentPack. It returns a pack
            // plus the names of the imported sections and the skipped files, and that pack is
            // stored through AddOrUpdatePackAsync.
            var sectionImport = await GardeVoSectionCsvParser.ParseAsync(paths, CurrentPack, cancellationToken);
            var importedPack = await AddOrUpdatePackAsync(sectionImport.Pack, cancellationToken);

            await HandlePostImportAsync(importedPack, cancellationToken);

            // The status line is built only when some section was recognised. Counts are record
            // counts in the resulting pack, sorted by name, e.g. "Imported 2 GardeVo section
            // file(s): Assets 40, Inspections 12."
            if (sectionImport.ImportedSectionNames.Count > 0)
            {
                var importedCounts = string.Join(
                    ", ",
                    importedPack.Sections
                        .Where(section => sectionImport.ImportedSectionNames.Contains(section.SectionName))
                        .OrderBy(section => section.SectionName, StringComparer.OrdinalIgnoreCase)
                        .Select(section => $"{section.SectionName} {section.Records.Count}"));
                StatusMessage = $"Imported {sectionImport.ImportedSectionNames.Count} GardeVo section file(s): {importedCounts}.";
            }

            // Skipped names are appended to whatever StatusMessage already holds. When no section
            // was recognised, they follow the message left by the earlier steps.
            if (sectionImport.SkippedFileNames.Count > 0)
            {
                StatusMessage = $"{StatusMessage} Skipped unrecognized: {string.Join(", ", sectionImport.SkippedFileNames)}.";
            }

            if (!importedPack.Attachments.SourceFolders.Any() && !importedPack.Attachments.DetectedFolders.Any())
            {
                await OfferAttachmentRootLinkAsync();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "GardeVo section import failed.";
            await ErrorPresenter.ReportAsync("GardeVo section import", "The selected GardeVo section CSVs could not be imported.", ex);
        }
    }

    /// <summary>
    /// The XML counterpart of the section CSV import. It is gated on the profile "RU Quarevik XML",
    /// parses through xmlImportService.ParseSectionsAsync, and builds the status and attachment
    /// offer the same way.
    /// </summary>
    [RelayCommand]
    private async Task ImportXmlSectionsAsync(CancellationToken cancellationToken)
    {
        if (!string.Equals(SelectedImportProfile, "RU Quarevik XML", StringComparison.Ordinal))
        {
            StatusMessage = "Select RU Quarevik XML profile.";
            await ErrorPresenter.ReportAsync("RU Quarevik XML section import", "Select the RU Quarevik XML profile before importing section XML files.");
            return;
        }

        await using var operation = await busyOperations.BeginAsync("Importing XML sections...");

        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = true,
                FileTypeFilter =
                [
                    new FilePickerFileType("RU Quarevik XML")
                    {
                        Patterns = ["*.xml"]
                    }
                ]
            });

            var paths = files
                .Select(file => file.Path.LocalPath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (paths.Count == 0)
            {
                StatusMessage = "XML section import cancelled.";
                logger.LogInformation("RU Quarevik XML section import cancelled before file selection completed.");
                return;
            }

            var sectionImport = await xmlImportService.ParseSectionsAsync(paths, CurrentPack, cancellationToken);
            var importedPack = await AddOrUpdatePackAsync(sectionImport.Pack, cancellationToken);

            await HandlePostImportAsync(importedPack, cancellationToken);

            // Counts come from the resulting pack, sorted by section name. For example, two
            // recognised files give "Imported 2 RU Quarevik XML section file(s): Orders 5, Parts
            // 12."
            if (sectionImport.ImportedSectionNames.Count > 0)
            {
                var importedCounts = string.Join(
                    ", ",
                    importedPack.Sections
                        .Where(section => sectionImport.ImportedSectionNames.Contains(section.SectionName))
                        .OrderBy(section => section.SectionName, StringComparer.OrdinalIgnoreCase)
                        .Select(section => $"{section.SectionName} {section.Records.Count}"));
                StatusMessage = $"Imported {sectionImport.ImportedSectionNames.Count} RU Quarevik XML section file(s): {importedCounts}.";
            }

            if (sectionImport.SkippedFileNames.Count > 0)
            {
                StatusMessage = $"{StatusMessage} Skipped unrecognized: {string.Join(", ", sectionImport.SkippedFileNames)}.";
            }

            if (!importedPack.Attachments.SourceFolders.Any() && !importedPack.Attachments.DetectedFolders.Any())
            {
                await OfferAttachmentRootLinkAsync();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "XML section import failed.";
            await ErrorPresenter.ReportAsync("RU Quarevik XML section import", "The selected RU Quarevik XML section files could not be imported.", ex);
        }
    }

    /// <summary>
    /// Links one picked folder as the attachment source for the current pack. The busy scope also
    /// covers the picker, which sits outside any try, so errors from the picker are not reported
    /// here. The save step runs inside ExecuteBusyAsync with its own error text.
    /// </summary>
    [RelayCommand]
    private async Task LinkAttachmentsAsync(CancellationToken cancellationToken)
    {
        await using var operation = await busyOperations.BeginAsync("Link attachments");

        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = false,
            Title = "Select attachment source folders"
        });

        var folder = folders.FirstOrDefault();
        if (folder is null)
        {
            StatusMessage = "Save setup cancelled.";
            return;
        }

        // A new pack is built from CurrentPack with a one-element source folder list. Inside
        // ExecuteBusyAsync it is stored, the views are refreshed, and UpdateStatus runs.
        var updatedPack = CurrentPack.WithAttachmentContext(CurrentPack.Attachments.WithSourceFolders([folder.Path.LocalPath]));
        await ExecuteBusyAsync(async token =>
        {
            await AddOrUpdatePackAsync(updatedPack, token);
            await RefreshWorkspaceViewsAsync();
            UpdateStatus();
        }, cancellationToken, "Link attachments", "Save setup could not be updated.");
    }

    /// <summary>
    /// Empties the folder browser tree and resets its empty message and back target to Record. It
    /// then returns to tab 1.
    /// </summary>
    [RelayCommand]
    private void CloseAttachmentFolderBrowser()
    {
        CurrentAttachmentFolderBrowserRootNodes = [];
        CurrentAttachmentFolderBrowserEmptyMessage = "No attached files or folders found.";
        CurrentAttachmentFolderBrowserBackTarget = AttachmentFolderBrowserBackTarget.Record;
        SelectedTabIndex = 1;
        StatusMessage = Strings.Status_AttachmentFolderBrowserClosed;
    }

    [RelayCommand]
    private void BrowseAttachmentFiles()
    {
        PrepareAttachmentBrowserPanel();
        OpenAttachmentFolderBrowserPanel();
    }

    /// <summary>
    /// Nodes that cannot expand are ignored. The interaction is tracked before the expanded state
    /// flips.
    /// </summary>
    [RelayCommand]
    private void ToggleAttachmentFolderBrowserNode(AttachmentFolderBrowserNodeViewModel? node)
    {
        if (node is null || !node.CanExpand)
        {
            return;
        }

        TrackAttachmentFolderBrowserInteraction(AttachmentFolderBrowserInteractionKind.ToggleExpand, node);
        node.IsExpanded = !node.IsExpanded;
    }

    /// <summary>
    /// Tracks the open, then tries the special viewer first. Only when that declines and the node's
    /// CanOpen is true is the path handed to the file manager. The awaited completed task does no
    /// real waiting.
    /// </summary>
    [RelayCommand]
    private async Task OpenAttachmentFolderBrowserNodeAsync(AttachmentFolderBrowserNodeViewModel? node)
    {
        if (node is null)
        {
            return;
        }

        TrackAttachmentFolderBrowserInteraction(AttachmentFolderBrowserInteractionKind.Open, node);

        if (TryOpenAttachmentBrowserNodeInSpecialViewer(node))
        {
            return;
        }

        if (!node.CanOpen)
        {
            return;
        }

        OpenPathInFileManager(node.FullPath);
        StatusMessage = $"Opened {node.FullPath}.";
        await Task.CompletedTask;
    }

    /// <summary>
    /// Reveals the node in the file manager, passing its IsDirectory flag. It skips the CanOpen
    /// check and the special viewer.
    /// </summary>
    [RelayCommand]
    private async Task RevealAttachmentFolderBrowserNodeAsync(AttachmentFolderBrowserNodeViewModel? node)
    {
        if (node is null)
        {
            return;
        }

        TrackAttachmentFolderBrowserInteraction(AttachmentFolderBrowserInteractionKind.Reveal, node);
        RevealPathInFileManager(node.FullPath, node.IsDirectory);
        StatusMessage = $"Revealed {node.FullPath}.";
        await Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilds the section options for the search popup from AvailableSections. With no saved
    /// selection, every listed section starts selected, including disabled ones. Otherwise only the
    /// saved keys start selected.
    /// </summary>
    [RelayCommand]
    private void OpenAdvancedSearch()
    {
        AdvancedSearchAvailableSectionOptions.Clear();
        foreach (var section in AvailableSections)
        {
            AdvancedSearchAvailableSectionOptions.Add(new AdvancedSearchSectionOptionViewModel
            {
                Key = section.Key,
                DisplayName = section.DisplayName,
                IsEnabled = section.IsEnabled,
                IsSelected = SelectedAdvancedSearchSectionIds.Count == 0 || SelectedAdvancedSearchSectionIds.Contains(section.Key)
            });
        }

        // Saved keys that match no listed section are kept as extra selected options, so opening
        // the popup does not drop them. When no section matches, they show the raw key and are
        // disabled.
        if (SelectedAdvancedSearchSectionIds.Count > 0)
        {
            var missing = SelectedAdvancedSearchSectionIds
                .Where(id => AdvancedSearchAvailableSectionOptions.All(option => !string.Equals(option.Key, id, StringComparison.Ordinal)))
                .ToList();
            foreach (var id in missing)
            {
                var knownSection = AvailableSections.FirstOrDefault(option => string.Equals(option.Key, id, StringComparison.Ordinal));
                AdvancedSearchAvailableSectionOptions.Add(new AdvancedSearchSectionOptionViewModel
                {
                    Key = id,
                    DisplayName = knownSection?.DisplayName ?? id,
                    IsEnabled = knownSection?.IsEnabled ?? false,
                    IsSelected = true
                });
            }
        }
        else
        {
            // With no saved selection, the freshly built options, all selected at this point, feed
            // the stored selection.
            SyncAdvancedSearchSelectionFromOptions();
        }

        // Before the popup shows, scope and logic are normalized and at least one condition row is
        // guaranteed, so the popup never opens with an empty condition list.
        AdvancedSearchScopeValue = NormalizeAdvancedSearchScope(AdvancedSearchScopeValue);
        AdvancedSearchLogicValue = NormalizeAdvancedSearchLogic(AdvancedSearchLogicValue);
        if (AdvancedSearchConditions.Count == 0)
        {
            AdvancedSearchConditions.Add(new AdvancedSearchConditionViewModel());
        }

        IsAdvancedSearchPopupOpen = true;
        StatusMessage = "Advanced search open.";
    }

    /// <summary>
    /// Runs the overload with useCurrentListScope false and puts the resulting summary into the
    /// status.
    /// </summary>
    [RelayCommand]
    private void RunAdvancedSearch()
    {
        RunAdvancedSearch(useCurrentListScope: false);
        StatusMessage = $"Search found {AdvancedSearchResultsSummary}.";
    }

    [RelayCommand]
    private void AddAdvancedSearchCondition()
    {
        AdvancedSearchConditions.Add(new AdvancedSearchConditionViewModel());
    }

    /// <summary>
    /// Resets the search state, forces AND logic, and then reselects all enabled sections.
    /// </summary>
    [RelayCommand]
    private void ClearAdvancedSearch()
    {
        ResetAdvancedSearchState(resetLogicAndSections: true);
        AdvancedSearchLogicValue = AdvancedSearchLogicAnd;
        SelectAllAdvancedSearchSections();
        StatusMessage = "Search filters cleared.";
    }

    /// <summary>
    /// Selects only enabled options and deselects disabled ones. With no options,
    /// AdvancedSelectedSectionKeys is set to empty and the sync step is skipped.
    /// </summary>
    [RelayCommand]
    private void SelectAllAdvancedSearchSections()
    {
        if (AdvancedSearchAvailableSectionOptions.Count == 0)
        {
            AdvancedSelectedSectionKeys = [];
            return;
        }

        foreach (var option in AdvancedSearchAvailableSectionOptions)
        {
            option.IsSelected = option.IsEnabled;
        }

        SyncAdvancedSearchSelectionFromOptions();
    }

    [RelayCommand]
    private void ClearAdvancedSearchSections()
    {
        foreach (var option in AdvancedSearchAvailableSectionOptions)
        {
            option.IsSelected = false;
        }

        SyncAdvancedSearchSelectionFromOptions();
    }

    /// <summary>
    /// Always leaves at least one condition row. A null condition removes nothing, but the filter
    /// is still reapplied.
    /// </summary>
    [RelayCommand]
    private void RemoveAdvancedSearchCondition(AdvancedSearchConditionViewModel? condition)
    {
        if (condition is not null)
        {
            AdvancedSearchConditions.Remove(condition);
        }

        if (AdvancedSearchConditions.Count == 0)
        {
            AdvancedSearchConditions.Add(new AdvancedSearchConditionViewModel());
        }

        ApplyAdvancedSearchFilter();
    }

    [RelayCommand]
    private void OpenAdvancedSearchResult(GlobalSearchResultViewModel? result)
    {
        if (result is null)
        {
            return;
        }

        NavigateToGlobalSearchResult(result);
    }

    [RelayCommand]
    private void OpenGlobalSearchResult(GlobalSearchResultViewModel? result)
    {
        if (result is null)
        {
            return;
        }

        NavigateToGlobalSearchResult(result);
    }

    /// <summary>
    /// Navigates to the first result in the group's ResultsView. For an empty group, the navigator
    /// receives null.
    /// </summary>
    [RelayCommand]
    private void ViewAllGlobalSearchSection(GlobalSearchSectionGroupViewModel? group)
    {
        if (group is null)
        {
            return;
        }

        NavigateToGlobalSearchResult(group.ResultsView.FirstOrDefault());
    }

    [RelayCommand]
    private void CloseSearchResultPopup()
    {
        IsSearchResultPopupOpen = false;
        StatusMessage = "Search popup closed.";
    }

    [RelayCommand]
    private void OpenRecordAttachmentsPopup()
    {
        IsRecordAttachmentsPopupOpen = true;
        StatusMessage = "Record attachments opened.";
    }

    [RelayCommand]
    private void CloseRecordAttachmentsPopup()
    {
        IsRecordAttachmentsPopupOpen = false;
        StatusMessage = "Record attachments closed.";
    }

    /// <summary>
    /// If every attachment is expanded, all collapse; otherwise all expand. For example, with 2 of
    /// 3 expanded, all three expand. With no attachments, allExpanded is false, so the status says
    /// expanded although nothing changed.
    /// </summary>
    [RelayCommand]
    private void ToggleAllRecordAttachments()
    {
        var allExpanded = RecordAttachments.Any() && RecordAttachments.All(attachment => attachment.IsExpanded);
        var expanded = !allExpanded;
        foreach (var attachment in RecordAttachments)
        {
            attachment.SetExpanded(expanded);
        }

        StatusMessage = expanded ? "Attachments expanded." : "Attachments collapsed.";
    }

    /// <summary>
    /// Tries the special viewer first, then checks that the resolved file exists, and only then
    /// launches it through the system launcher.
    /// </summary>
    [RelayCommand]
    private async Task OpenRecordAttachmentAsync(RecordAttachmentViewModel? attachment)
    {
        if (attachment is null)
        {
            return;
        }

        if (TryOpenAttachmentInSpecialViewer(attachment))
        {
            return;
        }

        if (!File.Exists(attachment.ResolvedPath))
        {
            StatusMessage = "Attachment file could not be found.";
            return;
        }

        var uri = new Uri(attachment.ResolvedPath);
        await SystemLauncher.LaunchUrlAsync(uri);
        StatusMessage = $"Opening {attachment.FileName}.";
    }

    /// <summary>
    /// Reveals the attachment's resolved path as a file, without checking that it exists first.
    /// </summary>
    [RelayCommand]
    private async Task RevealRecordAttachmentAsync(RecordAttachmentViewModel? attachment)
    {
        if (attachment is null)
        {
            return;
        }

        RevealPathInFileManager(attachment.ResolvedPath, isDirectory: false);
        StatusMessage = $"Opened {attachment.FileName} location.";
        await Task.CompletedTask;
    }
}
