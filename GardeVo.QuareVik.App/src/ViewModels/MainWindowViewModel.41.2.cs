/*
 * Defines immutable record shapes for sharing saved searches, narrative token maps and table data,
 * nested inside the main window view model. The share payloads carry a Type string and a Version
 * number alongside their content. Each search or condition record also has a parameterless
 * constructor that fills every member with a non-null default, so an instance built without
 * arguments has no null strings or lists.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using GardeVo.QuareVik.App.Infrastructure;
using GardeVo.QuareVik.App.Localization;
using GardeVo.QuareVik.App.Views;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Core.Diagnostics;
using GardeVo.QuareVik.Core.Modeling;
using GardeVo.QuareVik.Core.Processing;
using GardeVo.QuareVik.Core.Profiling;
using GardeVo.QuareVik.Export.Excel;
using GardeVo.QuareVik.Export.Word;
using GardeVo.QuareVik.Import.Collection;
using GardeVo.QuareVik.Reports.Coverage;
using GardeVo.QuareVik.Reports.Privacy;
using GardeVo.QuareVik.Storage.Caching;
using GardeVo.QuareVik.Storage.Session;
using Tabule = GardeVo.QuareVik.App.ViewModels.ResultsTableViewModel;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    sealed partial record SavedSearchItem
    {
        /// <summary>
        /// Chains to the positional constructor with empty text for the first three values, "all"
        /// as the fourth, and empty arrays for both lists.
        /// </summary>
        public SavedSearchItem()
            : this("", "", "", "all", Array.Empty<string>(), Array.Empty<SavedSearchConditionItem>())
        {
        }
    }

    sealed record SavedSearchSharePayload(
        string Type,
        int Version,
        IReadOnlyList<SavedSearchShareItem> Searches);

    sealed record SavedSearchShareItem(
        string Name,
        string Query,
        string MatchMode,
        IReadOnlyList<string> SelectedSections,
        IReadOnlyList<SavedSearchConditionItem> Conditions)
    {
        /// <summary>
        /// Defaults the match mode to "all" and leaves the name, query, selected sections and
        /// conditions empty.
        /// </summary>
        public SavedSearchShareItem()
            : this("", "", "all", Array.Empty<string>(), Array.Empty<SavedSearchConditionItem>())
        {
        }
    }

    sealed record SavedSearchConditionItem(
        string Id,
        string Field,
        string Operator,
        string Value)
    {
        /// <summary>
        /// Leaves Id and Value empty but gives Field and Operator non-empty defaults, so a
        /// condition built without arguments always names both.
        /// </summary>
        public SavedSearchConditionItem()
            : this("", "__any__", "Contains", "")
        {
        }
    }

    /// <summary>
    /// Because Tokens is a dictionary, each key appears at most once, and each key maps to a single
    /// string.
    /// </summary>
    sealed record NarrativeSharePayload(
        string Type,
        int Version,
        IReadOnlyDictionary<string, string> Tokens);

    sealed record JsonTablePayload(
        IReadOnlyList<string> Headers,
        IReadOnlyList<IReadOnlyDictionary<string, string>> Rows,
        IReadOnlyList<string> PiiColumns);

    sealed partial record StandaloneViewerPayload(
        IReadOnlyDictionary<string, JsonTablePayload> Report,
        StandaloneNarrativeAiPayload? NarrativeAi);
}
