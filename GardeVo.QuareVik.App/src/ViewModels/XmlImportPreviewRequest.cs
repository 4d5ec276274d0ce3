/*
 * Bundles an XML file's name, size in bytes and scan result for preview.
 */
using GardeVo.QuareVik.Import;

namespace GardeVo.QuareVik.App.ViewModels;

public sealed record XmlImportPreviewRequest(string FileName, long FileSizeBytes, XmlScanResult ScanResult);
