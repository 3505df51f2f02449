/*
 * Declares conversion of raw note content into preview HTML.
 */
namespace FoxNotes.Services;

public interface IPreviewHTMLService
{
    string GeneratePreviewHtml(string rawContent, string currentPageName = "", string? baseFolderPath = null, IReadOnlyDictionary<string, string>? imageBase64Cache = null);
}
