/*
 * Holds private nested types for the main window view model: records for a standalone payload's
 * narrative AI data, encrypted content and per-feature permissions, plus two disposers that
 * release a whole list of picked import files through one DisposeAsync call.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeVo.QuareVik.App.ViewModels.Workflows.Authentication;
using GardeVo.QuareVik.App.Views;
using GardeVo.QuareVik.Export;
using GardeVo.QuareVik.Export.Pdf;
using GardeVo.QuareVik.Import;
using GardeVo.QuareVik.Reports;
using GardeVo.QuareVik.Storage;

namespace GardeVo.QuareVik.App.ViewModels;

/// <summary>
/// View model for the main application window.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
	private sealed partial record StandaloneViewerPayload;

	private sealed record StandaloneNarrativeAiPayload(
		string Title,
		bool IncludeHistoryNotes,
		IReadOnlyDictionary<string, string> Prompts,
		IReadOnlyList<string> Sentences);

	/// <summary>
	/// AllowExport and Permissions are nullable, so a missing value stays distinct from an explicit
	/// false.
	/// </summary>
	private sealed record StandaloneEncryptedPayload(
		string Ciphertext,
		string Salt,
		string Iv,
		string Expiry,
		bool? AllowExport,
		StandaloneProtectedPermissions? Permissions);

	private sealed record StandaloneProtectedPermissions(
		bool? Imports,
		bool? SectionCsv,
		bool? NarrativeTimelineExports,
		bool? InvoicePdf,
		bool? InvoiceDataExport,
		bool? AttachmentDownloads)
	{
		/// <summary>
		/// Null and false both count as not granted, so this is true only when at least one flag is
		/// explicitly true; JsonIgnore keeps it out of serialized JSON.
		/// </summary>
		[System.Text.Json.Serialization.JsonIgnore]
		public bool HasAnyPermission =>
			Imports == true ||
			SectionCsv == true ||
			NarrativeTimelineExports == true ||
			InvoicePdf == true ||
			InvoiceDataExport == true ||
			AttachmentDownloads == true;
	}

	private sealed class PickedBatchXmlFileDisposer : IAsyncDisposable
	{
		private readonly IReadOnlyList<PickedBatchXmlFile> _files;

		public PickedBatchXmlFileDisposer(IReadOnlyList<PickedBatchXmlFile> files)
		{
			_files = files;
		}

		/// <summary>
		/// Files are disposed one at a time in list order; if one throws, the rest stay undisposed.
		/// </summary>
		public async ValueTask DisposeAsync()
		{
			foreach (var file in _files)
			{
				await file.DisposeAsync().ConfigureAwait(false);
			}
		}
	}

	private sealed class PickedSectionImportFileDisposer : IAsyncDisposable
	{
		private readonly IReadOnlyList<PickedSectionImportFile> _files;

		public PickedSectionImportFileDisposer(IReadOnlyList<PickedSectionImportFile> files)
		{
			_files = files;
		}

		/// <summary>
		/// Same sequential disposal as the batch XML disposer.
		/// </summary>
		public async ValueTask DisposeAsync()
		{
			foreach (var file in _files)
			{
				await file.DisposeAsync().ConfigureAwait(false);
			}
		}
	}
}
