/*
 * Shows the state of one GardeVo company connection and lets the user disconnect or reconnect it.
 * Apply turns an import receipt, or its absence, plus a stored status into display text. The
 * disconnect command calls the partner service and reports the new status through an optional
 * callback, while reconnect only forwards to a callback the host sets. The disconnect command is
 * rechecked whenever AttachmentId, ConnectionStatus or IsBusy changes.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.Services;

namespace GardeVo.QuareVik.App.ViewModels.Features;

public sealed partial class GardeVoConnectionFeatureViewModel(
    GardeVoPartnerImportService? partnerService = null)
    : ViewModelBase
{
    /// <summary>
    /// A default service is created when none is injected.
    /// </summary>
    private readonly GardeVoPartnerImportService _partnerService =
        partnerService ?? new GardeVoPartnerImportService();

    /// <summary>
    /// Guid.Empty means no company is attached.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConnection))]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCompanyCommand))]
    public partial Guid AttachmentId { get; set; }

    [ObservableProperty]
    public partial string OrganisationName { get; set; } = "No GardeVo company connected";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCompanyCommand))]
    public partial string ConnectionStatus { get; set; } = "Not connected";

    [ObservableProperty]
    public partial string CompanyIdentity { get; set; } = "—";

    [ObservableProperty]
    public partial string ClientInstance { get; set; } = "QuareVik Desktop";

    [ObservableProperty]
    public partial string Capabilities { get; set; } = "Organisation read; audited evidence export and download";

    [ObservableProperty]
    public partial string LastSuccessfulSync { get; set; } = "No successful GardeVo import recorded";

    [ObservableProperty]
    public partial string CursorFreshness { get; set; } = "No sync cursor recorded";

    [ObservableProperty]
    public partial string CurrentJob { get; set; } = "No export job recorded";

    [ObservableProperty]
    public partial string ActivityMessage { get; set; } =
        "Connection details are stored in the encrypted workspace.";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCompanyCommand))]
    public partial bool IsBusy { get; set; }

    public bool HasConnection => AttachmentId != Guid.Empty;

    public Func<CancellationToken, Task>? ReconnectRequestedAsync { get; set; }

    public Func<string, CancellationToken, Task>? ConnectionStatusChangedAsync { get; set; }

    /// <summary>
    /// A null receipt resets every field to its default except ActivityMessage, which keeps its
    /// last text.
    /// </summary>
    public void Apply(GardeVoImportReceipt? receipt, string? persistedStatus = null)
    {
        if (receipt is null)
        {
            AttachmentId = Guid.Empty;
            OrganisationName = "No GardeVo company connected";
            ConnectionStatus = "Not connected";
            CompanyIdentity = "—";
            LastSuccessfulSync = "No successful GardeVo import recorded";
            CursorFreshness = "No sync cursor recorded";
            CurrentJob = "No export job recorded";
            return;
        }

        AttachmentId = receipt.AttachmentId;
        OrganisationName = receipt.OrganisationName;
        // A blank stored status counts as "Active"; any other text is used as is, so a stored
        // "Disconnected" leaves the disconnect command disabled.
        ConnectionStatus = string.IsNullOrWhiteSpace(persistedStatus)
            ? "Active"
            : persistedStatus;
        // The organisation id is formatted with the invariant culture, and the tenant Guid uses
        // the hyphenated "D" form.
        CompanyIdentity =
            $"GardeVo organisation {receipt.GardeVoOrganisationId.ToString(CultureInfo.InvariantCulture)} · Xero tenant {receipt.XeroTenantId:D}";
        LastSuccessfulSync =
            $"Imported {receipt.ImportedAtUtc.ToLocalTime():g} · {receipt.ExportMode}";
        CursorFreshness = string.IsNullOrWhiteSpace(receipt.WindowEndCursor)
            ? "No cursor returned by the last export"
            : $"Cursor current through the export imported {receipt.ImportedAtUtc.ToLocalTime():g}";
        CurrentJob = $"Last export job {receipt.ExportJobId:D}";
        // Blank warnings are dropped and the rest are joined with spaces, so ["a", " ", "b"] gives
        // "a b"; if every warning is blank, the message is empty.
        ActivityMessage = receipt.Warnings.Count == 0
            ? "The last audited pack completed without warnings."
            : string.Join(" ", receipt.Warnings.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    [RelayCommand(CanExecute = nameof(CanDisconnectCompany))]
    private async Task DisconnectCompanyAsync(CancellationToken cancellationToken)
    {
        // Setting IsBusy disables the command for the duration of the call, which blocks a second
        // disconnect while one is running.
        IsBusy = true;
        ActivityMessage = "Disconnecting this company from QuareVik…";
        try
        {
            var attachment = await _partnerService.DisconnectCompanyAsync(AttachmentId, cancellationToken);
            // Unless the returned status text is exactly "Active", the command stays disabled
            // after this.
            ConnectionStatus = attachment.Status.ToString();
            ActivityMessage = "Company disconnected. Connection history remains available for audit.";
            if (ConnectionStatusChangedAsync is not null)
            {
                // The callback runs only after a successful disconnect; an
                // InvalidOperationException, HttpRequestException or IOException it throws is also
                // caught below and marks the status "Error".
                await ConnectionStatusChangedAsync(ConnectionStatus, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException)
        {
            // Cancellation and other exception types are not caught here and propagate; "Error"
            // keeps the command disabled until Apply runs again.
            ConnectionStatus = "Error";
            ActivityMessage = ex.Message;
        }
        finally
        {
            // Busy is cleared on success, on failure and on propagation.
            IsBusy = false;
        }
    }

    /// <summary>
    /// The comparison is ordinal, so "active" in lowercase does not enable the command.
    /// </summary>
    private bool CanDisconnectCompany()
        => HasConnection && !IsBusy && string.Equals(ConnectionStatus, "Active", StringComparison.Ordinal);

    [RelayCommand]
    private async Task ReconnectAsync(CancellationToken cancellationToken)
    {
        // With no handler set, the command does nothing.
        if (ReconnectRequestedAsync is not null)
        {
            await ReconnectRequestedAsync(cancellationToken);
        }
    }
}
