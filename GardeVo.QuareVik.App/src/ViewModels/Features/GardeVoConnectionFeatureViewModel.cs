/*
 * Holds the display text for one GardeVo connection on a settings screen. Apply fills every field
 * from an import receipt, or resets them to defaults when the receipt is null, and rebinds the
 * partner service to the receipt's server. Disconnect sends the current attachment id to that
 * service and passes the resulting status to an optional host callback. Reconnect only forwards to
 * a host callback. Disconnect stays disabled until Apply has supplied a non-empty attachment id
 * with status "Active".
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels.Features;

/// <summary>
/// Presents GardeVo organisation identity and handshake status for settings, with a reverse
/// path to reconnect after a revoked or expired handshake.
/// </summary>
public sealed partial class GardeVoConnectionFeatureViewModel(
        GardeVoPartnerImportService? partnerService = null)
    : ViewModelBase
{
    /// <summary>
    /// Falls back to a default-constructed service when none is injected; Apply replaces it with
    /// one bound to the receipt's API base URI, so disconnect calls go to the server of the last
    /// applied receipt.
    /// </summary>
    private GardeVoPartnerImportService _partnerService = partnerService ?? new();

    /// <summary>
    /// Guid.Empty means no connection; each change re-raises HasConnection and re-evaluates whether
    /// disconnect can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConnection))]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCompanyCommand))]
    private Guid _attachmentId;

    public Func<CancellationToken, Task>? ReconnectRequestedAsync { get; set; }
    public Func<string, CancellationToken, Task>? ConnectionStatusChangedAsync { get; set; }

    public bool HasConnection => AttachmentId != Guid.Empty;
    public GardeVoSourceEndpointProfile? SourceEndpointProfile { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCompanyCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _organisationName = "No GardeVo company connected";

    /// <summary>
    /// The status text is part of the disconnect guard, so every assignment re-evaluates the
    /// command.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCompanyCommand))]
    private string _connectionStatus = "Not connected";

    [ObservableProperty]
    private string _companyIdentity = "—";

    [ObservableProperty]
    private string _clientInstance = "QuareVik Desktop";

    [ObservableProperty]
    private string _capabilities =
        "Organisation read; audited evidence export and download";

    [ObservableProperty]
    private string _lastSuccessfulSync = "No successful GardeVo import recorded";

    [ObservableProperty]
    private string _cursorFreshness = "No sync cursor recorded";

    [ObservableProperty]
    private string _currentJob = "No export job recorded";

    [ObservableProperty]
    private string _sourceServer = "No GardeVo server selected";

    [ObservableProperty]
    private string _activityMessage =
        "Connection details are stored in the encrypted workspace.";

    /// <summary>
    /// Applies the most recently imported delegated context.
    /// </summary>
    public void Apply(GardeVoImportReceipt? receipt, string? persistedStatus = null)
    {
        if (receipt is null)
        {
            // The null path leaves ActivityMessage and the partner service exactly as they were.
            SourceEndpointProfile = null;
            AttachmentId = Guid.Empty;
            OrganisationName = "No GardeVo company connected";
            ConnectionStatus = "Not connected";
            CompanyIdentity = "—";
            LastSuccessfulSync = "No successful GardeVo import recorded";
            CursorFreshness = "No sync cursor recorded";
            CurrentJob = "No export job recorded";
            SourceServer = "No GardeVo server selected";
            return;
        }

        SourceEndpointProfile = GardeVoSourceEndpointCatalog.FromReceipt(receipt);
        _partnerService = new(SourceEndpointProfile.ApiBaseUri);
        AttachmentId = receipt.AttachmentId;
        OrganisationName = receipt.OrganisationName;
        // A blank persisted status counts as "Active", the only value that enables disconnect; for
        // example, a persisted "Revoked" keeps the command disabled.
        ConnectionStatus = string.IsNullOrWhiteSpace(persistedStatus) ? "Active" : persistedStatus;
        CompanyIdentity = $"GardeVo organisation {receipt.GardeVoOrganisationId.ToString(
            System.Globalization.CultureInfo.InvariantCulture)} · Xero tenant {receipt.XeroTenantId:D}";
        LastSuccessfulSync = $"Imported {receipt.ImportedAtUtc
            .ToLocalTime():g} · {receipt.ExportMode}";
        CursorFreshness = string.IsNullOrWhiteSpace(receipt.WindowEndCursor)
            ? "No cursor returned by the last export"
            : $"Cursor current through the export imported {receipt.ImportedAtUtc.ToLocalTime():g}";
        CurrentJob = $"Last export job {receipt.ExportJobId:D}";
        SourceServer = $"{SourceEndpointProfile.DisplayName} · {SourceEndpointProfile.ApiBaseUri}";
        // Warnings are joined with single spaces and blank entries are skipped, so ["A", " ", "B"]
        // becomes "A B". A list made only of blanks yields an empty message.
        ActivityMessage = receipt.Warnings.Count == 0
            ? "The last audited pack completed without warnings."
            : string.Join(" ", receipt.Warnings.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    [RelayCommand(CanExecute = nameof(CanDisconnectCompany))]
    private async Task DisconnectCompanyAsync(CancellationToken cancellationToken)
    {
        // Setting busy disables the command for the whole call, which blocks a second disconnect
        // from starting meanwhile.
        IsBusy = true;
        ActivityMessage = "Disconnecting this company from QuareVik…";
        try
        {
            var attachment = await _partnerService.DisconnectCompanyAsync(
                AttachmentId,
                cancellationToken);
            // The status comes from the returned attachment; any value other than "Active" leaves
            // the command disabled afterwards.
            ConnectionStatus = attachment.Status.ToString();
            ActivityMessage = "Company disconnected. Connection history remains available for audit.";
            if (ConnectionStatusChangedAsync is not null)
                await ConnectionStatusChangedAsync(ConnectionStatus, cancellationToken);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or
            System.Net.Http.HttpRequestException or
            System.IO.IOException)
        {
            // Only invalid-operation, HTTP and IO failures are caught here; other exceptions,
            // including cancellation, propagate, and the finally block still clears busy.
            ConnectionStatus = "Error";
            ActivityMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The status comparison is exact and case-sensitive, so "active" would not enable disconnect.
    /// </summary>
    private bool CanDisconnectCompany() =>
        HasConnection && !IsBusy && ConnectionStatus == "Active";

    [RelayCommand]
    private async Task ReconnectAsync(CancellationToken cancellationToken)
    {
        // Without a registered handler, reconnect does nothing.
        if (ReconnectRequestedAsync is not null)
            await ReconnectRequestedAsync(cancellationToken);
    }
}
