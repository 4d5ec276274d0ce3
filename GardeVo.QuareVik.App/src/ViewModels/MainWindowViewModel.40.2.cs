/*
 * Declares private, immutable record types nested in the main window view model: a section's
 * search settings, the result of saving a workspace, recent-workspace entries, link and
 * email-template settings, and menu, onboarding, export and appearance preferences. Being records,
 * they compare by value and support with-expressions, and they hold no logic beyond construction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;
using Duende.IdentityModel;
using Duende.IdentityModel.OidcClient;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Fields lists the names a section's search covers, while Label and Placeholder are display
    /// text.
    /// </summary>
    private sealed record SectionSearchSpec(
        string Label,
        string Placeholder,
        IReadOnlyList<string> Fields)
    {
        /// <summary>
        /// Shared instance with an empty label, placeholder and field list.
        /// </summary>
        public static SectionSearchSpec Empty { get; }
            = new(string.Empty, string.Empty, []);
    }

    private sealed record WorkspaceSaveResult(
        string DatabasePath,
        string Passphrase,
        WorkspaceMetadata Metadata);

    /// <summary>
    /// Summary and LocationText default to null, so an entry needs only a name and path.
    /// </summary>
    private sealed record RecentWorkspaceItem(
        string DisplayName,
        string DatabasePath,
        string? Summary = null,
        string? LocationText = null);

    private sealed record AppLinkSettingsItem(
        string RegistrationUrl,
        string GardeVoHomeUrl);

    private sealed record EmailTemplateSettingsItem(
        string Subject,
        string Body);

    private sealed record MenuPreferencesItem(bool Pinned);

    private sealed record OnboardingPreferencesItem(
        bool GettingStartedDismissed,
        bool PrivacyNoticeAcknowledged);

    private sealed record StandaloneExportStateItem(
        string Version,
        bool Protected);

    /// <summary>
    /// RowColorCoding is nullable, so an unset value stays distinct from an explicit true or false.
    /// </summary>
    private sealed record AppearancePreferencesItem(
        string Theme,
        bool Greyscale,
        bool? RowColorCoding);

    private sealed partial record SavedSearchItem(
        string Id,
        string Name,
        string Query,
        string MatchMode,
        IReadOnlyList<string> SelectedSections,
        IReadOnlyList<SavedSearchConditionItem> Conditions);
}
