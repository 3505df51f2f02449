/*
 * Exports a named note to a PDF asynchronously, with optional password bytes.
 */
namespace FoxNotes.Services;

public interface ILinuxPdfService
{
    Task ExportToPdfAsync(string noteName, string basePath, string outputPath, byte[]? passwordBytes = null);
}
