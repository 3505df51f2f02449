/*
 * Declares asynchronous encryption and decryption of notes and images from password bytes; only
 * OpenNoteAsync also returns the ActiveNoteContext of the opened note.
 */
namespace FoxNotes.Services.Crypto;

public interface ICryptoService
{
    Task<(string plainText, ActiveNoteContext context)> OpenNoteAsync(string encryptedContent, byte[]? passwordBytes);
    Task<string> EncryptTextAsync(string plainText, byte[] passwordBytes, int iterationsSha512);
    Task<byte[]> DecryptImageAsync(string encryptedContent, byte[]? passwordBytes);
    Task<byte[]> EncryptImageAsync(byte[] imageBytes, string fileName, byte[] passwordBytes);
}
