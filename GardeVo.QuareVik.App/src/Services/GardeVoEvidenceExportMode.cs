/*
 * Evidence export choices, covering how evidence is selected and which export mode runs; None
 * (zero) is the default in each enum.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace GardeVo.QuareVik.App.Services;

public enum GardeVoEvidenceSelectionBasis
{
	None = 0,
	BackupLibraryCompletionTime = 1,
}

public enum GardeVoEvidenceExportMode
{
	None = 0,
	FullLatest = 1,
	IncrementalSince = 2,
	FullAsAt = 3,
}
