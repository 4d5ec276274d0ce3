/*
 * Nested records hold the view model's preference state: onboarding flags, export state,
 * appearance choices and saved searches with their conditions. Saved searches come in two shapes,
 * a stored one with an Id and a shareable one without, and both use the same condition record.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Input;
using Duende.IdentityModel.Jwk;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;
using GardeVo.QuareVik.Core;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private sealed record OnboardingPreferencesItem(
        bool GettingStartedDismissed,
        bool PrivacyNoticeAcknowledged);

    private sealed record StandaloneExportStateItem(
        string? Version,
        bool Protected);

    /// <summary>
    /// RowColorCoding is a nullable bool, so it can be left unset as well as true or false, unlike
    /// Greyscale.
    /// </summary>
    private sealed record AppearancePreferencesItem(
        string? Theme,
        bool Greyscale,
        bool? RowColorCoding);

    private sealed record SavedSearchItem(
        string Id,
        string Name,
        string Query,
        string MatchMode,
        IReadOnlyList<string> SelectedSections,
        IReadOnlyList<SavedSearchConditionItem> Conditions)
    {
        /// <summary>
        /// The default leaves every string empty except MatchMode, which is "all", and uses empty
        /// arrays instead of null lists.
        /// </summary>
        public SavedSearchItem()
            : this("", "", "", "all", Array.Empty<string>(), Array.Empty<SavedSearchConditionItem>())
        {
        }
    }

    /// <summary>
    /// Wraps the shared searches with a Type tag and a Version number.
    /// </summary>
    private sealed record SavedSearchSharePayload(
        string Type,
        int Version,
        IReadOnlyList<SavedSearchShareItem> Searches);

    /// <summary>
    /// Carries the same fields as SavedSearchItem except Id.
    /// </summary>
    private sealed record SavedSearchShareItem(
        string Name,
        string Query,
        string MatchMode,
        IReadOnlyList<string> SelectedSections,
        IReadOnlyList<SavedSearchConditionItem> Conditions)
    {
        public SavedSearchShareItem()
            : this("", "", "all", Array.Empty<string>(), Array.Empty<SavedSearchConditionItem>())
        {
        }
    }

    private sealed partial record SavedSearchConditionItem(
        string Id,
        string Field,
        string Operator,
        string Value)
    {
        /// <summary>
        /// A default condition targets the field "__any__" with the Contains operator and an empty
        /// value.
        /// </summary>
        public SavedSearchConditionItem()
            : this("", "__any__", "Contains", "")
        {
        }
    }
}
