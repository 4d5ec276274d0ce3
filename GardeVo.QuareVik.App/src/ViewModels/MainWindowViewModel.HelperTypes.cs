/*
 * Nested helper types for the main window view model. Two async disposers release a list of picked
 * import files one after another. The records group help articles, pair an article array with an
 * endpoint string, and hold review entries keyed by string next to a set of pattern strings.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Lets one await using release a whole list. Each file is awaited before the next, so an
    /// exception from one file's DisposeAsync ends the loop before later files.
    /// </summary>
    private sealed class PickedBatchXmlFileDisposer : IAsyncDisposable
    {
        private readonly IReadOnlyList<PickedBatchXmlFile> _files;

        public PickedBatchXmlFileDisposer(IReadOnlyList<PickedBatchXmlFile> files)
        {
            // Stores the caller's list reference without copying it.
            _files = files;
        }

        public async ValueTask DisposeAsync()
        {
            foreach (var file in _files)
            {
                await file.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Same sequential disposal, for section import files.
    /// </summary>
    private sealed class PickedSectionImportFileDisposer : IAsyncDisposable
    {
        private readonly IReadOnlyList<PickedSectionImportFile> _files;

        public PickedSectionImportFileDisposer(IReadOnlyList<PickedSectionImportFile> files)
        {
            _files = files;
        }

        public async ValueTask DisposeAsync()
        {
            foreach (var file in _files)
            {
                await file.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private sealed record HelpCollection(
        HelpArticle[] Articles);

    private sealed record HelpCache(
        string Endpoint,
        HelpArticle[] Articles);

    private sealed record ReviewEntry(
        string Disposition,
        string Note);

    /// <summary>
    /// The record's properties are init-only, but the dictionary and set they hold can still be
    /// mutated in place.
    /// </summary>
    private sealed record ReviewState(
        Dictionary<string, ReviewEntry> Reviews,
        HashSet<string> Patterns);
}
