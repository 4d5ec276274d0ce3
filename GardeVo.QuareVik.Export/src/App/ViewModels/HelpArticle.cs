/*
 * Immutable help article record holding id, title, summary, body and update text.
 */
namespace GardeVo.QuareVik.App.ViewModels;

public sealed record HelpArticle(
    string Id,
    string Title,
    string Summary,
    string Body,
    string UpdatedAt);
