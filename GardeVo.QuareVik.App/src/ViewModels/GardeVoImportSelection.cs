/*
 * Pairs the XML files picked for import with that import's receipt.
 */
namespace GardeVo.QuareVik.App.ViewModels;

public sealed record GardeVoImportSelection(
    IReadOnlyList<PickedBatchXmlFile> Files,
    GardeVoImportReceipt Receipt
);
