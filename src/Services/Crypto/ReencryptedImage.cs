/*
 * Plain data holder with three string properties, each defaulting to empty, that pairs an image
 * file name with two encrypted text forms.
 */
using System.Security.Cryptography;
using Konscious.Security.Cryptography;

namespace FoxNotes.Services.Crypto;

public class ReencryptedImage
{
    public string OriginalEncryptedLine { get; set; } = "";
    public string NewEncryptedContent { get; set; } = "";
    public string FileName { get; set; } = "";
}
