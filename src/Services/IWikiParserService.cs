/*
 * Declares wiki-syntax processing of raw content and clearing of the parser's cache.
 */
namespace FoxNotes.Services;

public interface IWikiParserService
{
    void ClearCache();
    string ProcessWikiSyntax(string rawContent, string currentPageName = " ", string? baseFolderPath = null, IReadOnlyDictionary<string, string>? imageBase64Cache = null);
}
