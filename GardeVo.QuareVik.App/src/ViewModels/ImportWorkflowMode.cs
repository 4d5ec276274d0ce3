/*
 * Declares the seven import workflow modes as an enum.
 */
namespace GardeVo.QuareVik.App.ViewModels;

public enum ImportWorkflowMode
{
    /// <summary>
    /// Value zero, so an unset mode defaults here.
    /// </summary>
    GardeVo,
    SingleXml,
    BatchFolder,
    BatchManifest,
    BatchXmlFiles,
    CsvSections,
    XmlSections
}
