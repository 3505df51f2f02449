/*
 * Stores notes in one working folder, either as plain .txt files or as encrypted .fox files, with
 * image files kept beside them. Reading a .fox file picks a format from its first line: a
 * container, which is a magic line followed by JSON holding the encrypted note, the encrypted
 * images and a SHA-256 over that payload; a single encrypted text; or bare JSON tried as a
 * container. All encryption and decryption goes through ICryptoService, whose returned note
 * context is kept in _activeContext, while decrypted images go into a case-insensitive cache of
 * read-only memory streams. ClearPasswordCache drops both, and it runs when the folder changes,
 * before every read, after every save or password change, and on Dispose. SetFolderPath has to be
 * called first, because methods that need the folder either throw through RequireBasePath or
 * return an empty result.
 */
using FoxNotes.Services.Crypto;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FoxNotes.Services
{
    public class FoxFileOrchestratorService : IFoxFileOrchestratorService
    {
        private readonly ICryptoService _cryptoService;
        private ActiveNoteContext? _activeContext;
        /// <summary>
        /// Keys are image names as written in the note text, compared case-insensitively. Streams
        /// are built with publiclyVisible: true so that ClearImageCache can reach their buffers and
        /// zero them.
        /// </summary>
        private readonly Dictionary<string, MemoryStream> _decryptedImageCache = new(StringComparer.OrdinalIgnoreCase);
        private bool _disposed;
        
        // Magic headers
        private const string TEXT_MAGIC = "FoxNotesCYP";
        /// <summary>
        /// TEXT_MAGIC is a prefix of this value, so a StartsWith test against TEXT_MAGIC also
        /// matches image headers.
        /// </summary>
        private const string IMG_MAGIC = "FoxNotesCYPIMG";
        private const string CONTAINER_MAGIC = "FoxNotesCON";
        
        /// <summary>
        /// Empty until SetFolderPath is called, and an empty value counts as an unusable folder.
        /// </summary>
        private string _basePath = string.Empty;

        private const int SALT_SIZE = 16;
        private const int NONCE_SIZE = 12;

        public FoxFileOrchestratorService(ICryptoService cryptoService)
        {
            _cryptoService = cryptoService ?? throw new ArgumentNullException(nameof(cryptoService));
        }

        public void SetFolderPath(string path)
        {
            _basePath = path ?? string.Empty;
            // The path is saved under the "LastFolderPath" key in MAUI Preferences. Any unlocked
            // note context and decrypted images are then dropped, because they belong to the
            // previous folder.
            Microsoft.Maui.Storage.Preferences.Default.Set("LastFolderPath", _basePath);
            ClearPasswordCache();
        }

        public string GetCurrentFolderPath() => _basePath;

        public ActiveNoteContext? GetActiveContext() => _activeContext;

        public IReadOnlyDictionary<string, MemoryStream> GetDecryptedImageCache() => _decryptedImageCache;

        /// <summary>
        /// Soft check used by listing and lookup methods, which return an empty, false or null
        /// result instead of throwing.
        /// </summary>
        private bool HasUsableBasePath()
            => !string.IsNullOrWhiteSpace(_basePath) && Directory.Exists(_basePath);

        /// <summary>
        /// Throwing counterpart of HasUsableBasePath, used by methods that read or write notes.
        /// </summary>
        private string RequireBasePath()
        {
            if (string.IsNullOrWhiteSpace(_basePath)) throw new DirectoryNotFoundException("FoxNotes working folder is not configured.");
            if (!Directory.Exists(_basePath)) throw new DirectoryNotFoundException($"FoxNotes working folder is not available: {_basePath}");
            return _basePath;
        }

        public void ClearImageCache()
        {
            foreach (var stream in _decryptedImageCache.Values)
            {
                // Zeroes the whole underlying array rather than just the stream's visible segment,
                // and then disposes the stream. Streams in this cache were created with
                // publiclyVisible: true, so TryGetBuffer succeeds for them.
                if (stream.TryGetBuffer(out var buffer) && buffer.Array != null)
                {
                    CryptographicOperations.ZeroMemory(buffer.Array);
                }
                stream.Dispose();
            }
            _decryptedImageCache.Clear();
        }

        public void ClearPasswordCache()
        {
            // The context is disposed before the reference is dropped, and the image cache is
            // cleared with it, so no decrypted data outlives the context.
            _activeContext?.Dispose();
            _activeContext = null;
            ClearImageCache();
        }

        /// <summary>
        /// Lists only the top level of the folder. The name without its extension serves as both
        /// the display name and the route, so a note with both a .txt and a .fox file shows up
        /// twice, once with each flag.
        /// </summary>
        public Task<List<(string Name, bool IsEncrypted, string Route)>> GetFilesWithStatusAsync()
        {
            // Synchronous, lightweight listing. No crypto happens here.
            var results = new List<(string Name, bool IsEncrypted, string Route)>();
            
            if (!HasUsableBasePath())
            {
                return Task.FromResult(results);
            }

            var files = Directory.GetFiles(_basePath, "*.*")
                                 .Where(f => f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || 
                                             f.EndsWith(".fox", StringComparison.OrdinalIgnoreCase))
                                 .ToList();

            foreach (var file in files)
            {
                var baseName = Path.GetFileNameWithoutExtension(file);
                var isEnc = file.EndsWith(".fox", StringComparison.OrdinalIgnoreCase);
                results.Add((baseName, isEnc, baseName));
            }

            return Task.FromResult(results);
        }

        public bool IsEncryptedFile(string fileName)
        {
            if (!HasUsableBasePath()) return false;
            // Checks only that the .fox file exists; its contents are not inspected.
            return File.Exists(GetFoxPath(fileName));
        }

        /// <summary>
        /// A .fox file takes precedence over a .txt file of the same name. A password is required
        /// only on the .fox path, and when neither file exists the method returns an empty,
        /// unencrypted package.
        /// </summary>
        public async Task<FoxNotePackage> ReadNoteAsync(
            string fileName, 
            byte[]? passwordBytes = null, 
            IProgress<string>? progress = null)
        {
            RequireBasePath();
            // Clearing happens before reading, so the previous note's context and images never mix
            // with this note's, and if this read throws the cache stays empty.
            ClearPasswordCache();

            var txtPath = GetTxtPath(fileName);
            var foxPath = GetFoxPath(fileName);

            if (File.Exists(foxPath))
            {
                if (passwordBytes == null || passwordBytes.Length == 0)
                    throw new InvalidOperationException("Password required for encrypted note.");

                progress?.Report("Decrypting...");

                string firstLine;
                // Only the first line is read here, just to choose the format branch.
                using (var reader = new StreamReader(foxPath))
                    firstLine = await reader.ReadLineAsync() ?? string.Empty;

                if (firstLine.StartsWith(CONTAINER_MAGIC, StringComparison.Ordinal))
                {
                    var fullContent = await File.ReadAllTextAsync(foxPath);
                    // Drops the magic line. If the file has no newline, IndexOf returns -1 and -1
                    // + 1 = 0, so the whole text, magic included, is handed to the JSON parser.
                    var json = fullContent.Substring(fullContent.IndexOf('\n') + 1);
                    return await ReadContainerAsync(json, passwordBytes);
                }
                else if (firstLine.StartsWith(TEXT_MAGIC, StringComparison.Ordinal))
                {
                    // The whole file, header included, goes to OpenNoteAsync.
                    var content = await File.ReadAllTextAsync(foxPath);
                    var (plainText, context) = await _cryptoService.OpenNoteAsync(content, passwordBytes);
                    _activeContext = context;
                    
                    var images = new Dictionary<string, byte[]>();
                    // Group 1 captures the image name, and optional alignment and size parts may
                    // follow. For example, "[[File: cat.png | left | 50%]]" yields "cat.png" after
                    // Trim.
                    var regex = new Regex(@"(?i)\[\[\s*(?:Archivo|File):\s*([^|\]]+?)(?:\s*\|\s*(?:izquierda|left|derecha|right|centro|center))?(?:\s*\|\s*\d+(?:%|px)?)?\s*\]\]", RegexOptions.Compiled);
                    
                    foreach (Match m in regex.Matches(plainText))
                    {
                        string imgFile = m.Groups[1].Value.Trim();
                        string? imgPath = ResolveImagePath(imgFile);
                        
                        // Only images that resolve inside the folder, exist on disk and carry the
                        // image header get decrypted; plain or missing images are skipped here.
                        if (imgPath != null && File.Exists(imgPath) && IsEncryptedImageFile(imgPath))
                        {
                            var decBytes = await DecryptImageFileAsync(imgPath, passwordBytes);
                            images[imgFile] = decBytes;
                            // The cached stream wraps a copy of decBytes, so zeroing the cache
                            // later leaves the array returned in Images untouched.
                            _decryptedImageCache[imgFile] = new MemoryStream(decBytes.ToArray(), 0, decBytes.Length, writable: false, publiclyVisible: true);
                        }
                    }
                    
                    return new FoxNotePackage { Content = plainText, Images = images, IsEncrypted = true };
                }
                else
                {
                    var json = await File.ReadAllTextAsync(foxPath);
                    // Files without a known header are accepted only if they look like JSON. Parse
                    // and shape errors become InvalidDataException, while a
                    // CryptographicException, such as the integrity failure from
                    // ReadContainerAsync, passes through unchanged.
                    if (json.TrimStart().StartsWith("{"))
                    {
                        try
                        {
                            return await ReadContainerAsync(json, passwordBytes);
                        }
                        catch (Exception ex) when (ex is not CryptographicException)
                        {
                            throw new InvalidDataException("Unknown encrypted file format.");
                        }
                    }
                    throw new InvalidDataException("Unknown encrypted file format.");
                }
            }
            else if (File.Exists(txtPath))
            {
                var content = await File.ReadAllTextAsync(txtPath);
                return new FoxNotePackage { Content = content, IsEncrypted = false };
            }

            return new FoxNotePackage { Content = string.Empty, IsEncrypted = false };
        }

        /// <summary>
        /// Chooses the output format from the content. An encrypted note that references images
        /// becomes a container, an encrypted note without image references becomes a single
        /// encrypted text, and an unencrypted note becomes a .txt file.
        /// </summary>
        public async Task SaveNoteAsync(
            string fileName, 
            FoxNotePackage package, 
            byte[]? passwordBytes = null, 
            int iterations = 100_000)
        {
            RequireBasePath();
            var txtPath = GetTxtPath(fileName);
            var foxPath = GetFoxPath(fileName);

            if (package.IsEncrypted)
            {
                if (passwordBytes == null || passwordBytes.Length == 0)
                    throw new InvalidOperationException("Password required to save encrypted note.");

                var regex = new Regex(@"(?i)\[\[\s*(?:Archivo|File):\s*([^|\]]+?)(?:\s*\|\s*(?:izquierda|left|derecha|right|centro|center))?(?:\s*\|\s*\d+(?:%|px)?)?\s*\]\]", RegexOptions.Compiled);
                // Blank names are dropped, and duplicates are merged case-insensitively to match
                // the cache's key comparer, so an image referenced twice is stored once.
                var usedImages = regex.Matches(package.Content)
                    .Cast<Match>()
                    .Select(m => m.Groups[1].Value.Trim())
                    .Where(f => !string.IsNullOrWhiteSpace(f))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (usedImages.Count > 0)
                {
                    string json = await BuildContainerAsync(package.Content, usedImages, passwordBytes, iterations, package.Images);
                    await File.WriteAllTextAsync(foxPath, json);
                    // The file with the other extension is deleted only after the new write has
                    // succeeded, so a failed write leaves the earlier copy in place.
                    if (File.Exists(txtPath)) File.Delete(txtPath);
                }
                else
                {
                    string encrypted = await _cryptoService.EncryptTextAsync(package.Content, passwordBytes, iterations);
                    await File.WriteAllTextAsync(foxPath, encrypted);
                    if (File.Exists(txtPath)) File.Delete(txtPath);
                }
            }
            else
            {
                await File.WriteAllTextAsync(txtPath, package.Content);
                if (File.Exists(foxPath)) File.Delete(foxPath);
            }

            // After saving, the context and decrypted images are discarded, so the next read needs
            // the password again.
            ClearPasswordCache();
        }

        /// <summary>
        /// Each image is taken from the first source that has it: the file on disk, then the
        /// decrypted cache, then existingImages. A name found in none of them is skipped, which
        /// leaves the reference in the text but gives it no container entry.
        /// </summary>
        private async Task<string> BuildContainerAsync(
            string plainContent, 
            List<string> imageFiles, 
            byte[] passwordBytes, 
            int iterations, 
            Dictionary<string, byte[]>? existingImages = null)
        {
            string encryptedContent = await _cryptoService.EncryptTextAsync(plainContent, passwordBytes, iterations);

            var imagesList = new List<Dictionary<string, object>>();
            foreach (var imgFile in imageFiles)
            {
                string? imgPath = ResolveImagePath(imgFile);
                string encryptedImageLine;
                byte[] plainImageBytes;
                
                if (imgPath != null && File.Exists(imgPath))
                {
                    if (IsEncryptedImageFile(imgPath))
                    {
                        // An already-encrypted file is stored exactly as it is, without
                        // re-encryption. It is decrypted with passwordBytes only to hash the plain
                        // bytes, so that decryption has to succeed with this password or the build
                        // throws.
                        encryptedImageLine = await File.ReadAllTextAsync(imgPath);
                        plainImageBytes = await _cryptoService.DecryptImageAsync(encryptedImageLine, passwordBytes);
                    }
                    else
                    {
                        plainImageBytes = await File.ReadAllBytesAsync(imgPath);
                        byte[] encBytesFromService = await _cryptoService.EncryptImageAsync(plainImageBytes, imgFile, passwordBytes);
                        // The service returns the encrypted image as UTF-8 bytes of a text form,
                        // which the JSON stores as a string.
                        encryptedImageLine = Encoding.UTF8.GetString(encBytesFromService);
                    }
                }
                else if (_decryptedImageCache.TryGetValue(imgFile, out var cachedStream) && cachedStream.TryGetBuffer(out var bufferSegment) && bufferSegment.Array != null)
                {
                    // Copies only the stream's visible segment, which is delimited by Offset and
                    // Count.
                    plainImageBytes = bufferSegment.Array.Skip(bufferSegment.Offset).Take(bufferSegment.Count).ToArray();
                    byte[] encBytesFromService = await _cryptoService.EncryptImageAsync(plainImageBytes, imgFile, passwordBytes);
                    encryptedImageLine = Encoding.UTF8.GetString(encBytesFromService);
                }
                else if (existingImages != null && existingImages.TryGetValue(imgFile, out var existingBytes))
                {
                    plainImageBytes = existingBytes;
                    byte[] encBytesFromService = await _cryptoService.EncryptImageAsync(plainImageBytes, imgFile, passwordBytes);
                    encryptedImageLine = Encoding.UTF8.GetString(encBytesFromService);
                }
                else
                {
                    continue;
                }

                string hashPlain = "";
                if (plainImageBytes != null)
                {
                    using var sha = SHA256.Create();
                    hashPlain = Convert.ToHexString(sha.ComputeHash(plainImageBytes)).ToLowerInvariant();
                }

                imagesList.Add(new Dictionary<string, object>
                {
                    ["fileName"] = imgFile,
                    ["encrypted"] = encryptedImageLine,
                    ["hash_plain"] = hashPlain
                });
            }

            // The hash covers the indented serialization of magic, content and images in exactly
            // this key order, without the hash field. ReadContainerAsync rebuilds this same shape
            // with the same options, so any change in key order, indentation or encoder here
            // breaks every later integrity check.
            var containerWithoutHash = new Dictionary<string, object?>
            {
                ["magic"] = CONTAINER_MAGIC,
                ["content"] = new Dictionary<string, string?> { ["encrypted"] = encryptedContent },
                ["images"] = imagesList
            };
            
            var jsonWithoutHash = JsonSerializer.Serialize(containerWithoutHash, new JsonSerializerOptions { WriteIndented = true, Encoder = s_jsonEncoder });
            
            using var mainSha = SHA256.Create();
            var fileHash = Convert.ToHexString(mainSha.ComputeHash(Encoding.UTF8.GetBytes(jsonWithoutHash))).ToLowerInvariant();

            // The stored document places hash right after magic. The reader ignores its position,
            // because it rebuilds the hashed payload from individual properties.
            var finalContainer = new Dictionary<string, object>
            {
                ["magic"] = CONTAINER_MAGIC,
                ["hash"] = fileHash,
                ["content"] = new Dictionary<string, string?> { ["encrypted"] = encryptedContent },
                ["images"] = imagesList
            };

            string finalJson = JsonSerializer.Serialize(finalContainer, new JsonSerializerOptions { WriteIndented = true, Encoder = s_jsonEncoder });
            // The magic line and "\n" prefix are what ReadNoteAsync checks on the first line and
            // strips before parsing.
            return $"{CONTAINER_MAGIC}\n{finalJson}";
        }

        private async Task<FoxNotePackage> ReadContainerAsync(string json, byte[]? passwordBytes)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // GetProperty throws KeyNotFoundException when a key is missing, so magic, hash,
            // content.encrypted and every image field are required. The images array itself is
            // optional.
            if ((root.GetProperty("magic").GetString() ?? "") != CONTAINER_MAGIC)
                throw new InvalidDataException("Invalid container magic.");

            string fileHashFromFile = root.GetProperty("hash").GetString() ?? "";

            // Recompute hash over the payload without the hash property
            var containerWithoutHash = new Dictionary<string, object?>
            {
                ["magic"] = root.GetProperty("magic").GetString(),
                ["content"] = new Dictionary<string, string?> { ["encrypted"] = root.GetProperty("content").GetProperty("encrypted").GetString() },
                ["images"] = new List<Dictionary<string, object?>>()
            };
            
            if (root.TryGetProperty("images", out var imagesArr))
            {
                foreach (var itemEl in imagesArr.EnumerateArray())
                {
                    var imgDict = new Dictionary<string, object?>
                    {
                        ["fileName"] = itemEl.GetProperty("fileName").GetString(),
                        ["encrypted"] = itemEl.GetProperty("encrypted").GetString(),
                        ["hash_plain"] = itemEl.GetProperty("hash_plain").GetString()
                    };
                    ((List<Dictionary<string, object?>>)containerWithoutHash["images"]!).Add(imgDict);
                }
            }

            var jsonWithoutHash = JsonSerializer.Serialize(containerWithoutHash, new JsonSerializerOptions { WriteIndented = true, Encoder = s_jsonEncoder });
            
            using (var sha = SHA256.Create())
            {
                var computedHash = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(jsonWithoutHash))).ToLowerInvariant();
                // The hash is compared case-insensitively, although the writer always produces
                // lowercase hex.
                if (!string.Equals(fileHashFromFile, computedHash, StringComparison.OrdinalIgnoreCase))
                    throw new CryptographicException("Container integrity check failed.");
            }

            var encryptedContent = root.GetProperty("content").GetProperty("encrypted").GetString();
            // The password is applied only after the integrity check passes. If a later image step
            // throws, _activeContext and any images already cached stay set until the next
            // ClearPasswordCache.
            var (plainText, context) = await _cryptoService.OpenNoteAsync(encryptedContent!, passwordBytes);
            _activeContext = context;

            var images = new Dictionary<string, byte[]>();
            foreach (var imgDict in ((List<Dictionary<string, object?>>)containerWithoutHash["images"]!))
            {
                string fileName = (string)imgDict["fileName"]!;
                string encryptedImageLine = (string)imgDict["encrypted"]!;
                string plainHash = (string?)imgDict["hash_plain"] ?? "";

                byte[] imgBytes = await _cryptoService.DecryptImageAsync(encryptedImageLine, passwordBytes);

                // Entries with an empty hash_plain are accepted without a per-image check. Every
                // other image has to hash back to the stored value.
                if (!string.IsNullOrEmpty(plainHash))
                {
                    using var sha = SHA256.Create();
                    var computedHash = Convert.ToHexString(sha.ComputeHash(imgBytes)).ToLowerInvariant();
                    if (!string.Equals(plainHash, computedHash, StringComparison.OrdinalIgnoreCase))
                        throw new CryptographicException($"Image integrity fail: {fileName}");
                }
                
                images[fileName] = imgBytes;
                // The cache gets a copy, just as in ReadNoteAsync.
                _decryptedImageCache[fileName] = new MemoryStream(imgBytes.ToArray(), 0, imgBytes.Length, writable: false, publiclyVisible: true);
            }

            return new FoxNotePackage { Content = plainText, Images = images, IsEncrypted = true };
        }

        public async Task RenameNoteAsync(string oldName, string newName)
        {
            RequireBasePath();
            // The extension follows whether a .fox exists, so when both files exist only the .fox
            // is moved.
            bool isEnc = IsEncryptedFile(oldName);
            string ext = isEnc ? ".fox" : ".txt";

            string oldPath = Path.Combine(_basePath, NormalizePageName(oldName) + ext);
            string newPath = Path.Combine(_basePath, NormalizePageName(newName) + ext);

            // If the old file is missing or the new name is already taken, the method returns
            // without any change or error.
            if (File.Exists(oldPath) && !File.Exists(newPath))
            {
                File.Move(oldPath, newPath);
            }
            await Task.CompletedTask;
        }

        public async Task DeleteNoteAsync(string fileName)
        {
            RequireBasePath();
            string foxPath = GetFoxPath(fileName);
            string txtPath = GetTxtPath(fileName);
            // Both extensions are removed, so a note stored in both forms is deleted completely.
            if (File.Exists(foxPath)) File.Delete(foxPath);
            if (File.Exists(txtPath)) File.Delete(txtPath);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Changes the encryption password of an existing encrypted note.
        /// Re-encrypts the note content and every embedded image with the new password, then
        /// overwrites the .fox file.
        /// </summary>
        public async Task ChangeNotePasswordAsync(
            string fileName,
            byte[] oldPassword,
            byte[] newPassword,
            int newIterations)
        {
            // 1. Read the note and all its images using the old password
            var package = await ReadNoteAsync(fileName, oldPassword);

            // ReadNoteAsync reports IsEncrypted false for a .txt-only note or a missing note, and
            // both cases end up here.
            if (!package.IsEncrypted)
                throw new InvalidOperationException("Cannot change password of a non-encrypted note.");

            // Detect if this is a FoxNotesCON container (has images)
            string foxPath = GetFoxPath(fileName);
            // The whole file is read a second time only to test its header.
            bool isContainerNote = (await File.ReadAllTextAsync(foxPath))
                .StartsWith(CONTAINER_MAGIC, StringComparison.Ordinal);

            // Re-encrypt embedded image files that already exist on disk
            foreach (var kvp in package.Images)
            {
                string? imgPath = ResolveImagePath(kvp.Key);
                // Only images that exist on disk as encrypted image files get rewritten. They are
                // written as raw bytes from the service, in the same form EncryptImageAsync
                // writes.
                if (imgPath != null && File.Exists(imgPath) && IsEncryptedImageFile(imgPath))
                {
                    byte[] newEncImageLine = await _cryptoService.EncryptImageAsync(
                        kvp.Value, kvp.Key, newPassword);
                    await File.WriteAllBytesAsync(imgPath, newEncImageLine);
                }
            }

            if (isContainerNote)
            {
                // Rebuild the full container with new password: note + all images under one hash
                var imageNames = package.Images.Keys.ToList();
                // This step must come after the image loop, because BuildContainerAsync decrypts
                // encrypted image files on disk with the password it is given, here newPassword,
                // and those files must already carry the new encryption.
                string container = await BuildContainerAsync(
                    package.Content, imageNames, newPassword, newIterations, package.Images);

                await File.WriteAllTextAsync(foxPath, container);
            }
            else
            {
                // Standard note: re-encrypt note content
                string newEncrypted = await _cryptoService.EncryptTextAsync(
                    package.Content, newPassword, newIterations);
                await File.WriteAllTextAsync(foxPath, newEncrypted);
            }

            ClearPasswordCache();
        }

        public async Task<byte[]> EncryptImageAsync(byte[] imageBytes, string fileName, byte[] passwordBytes)
        {
            RequireBasePath();
            // Rejects names that resolve outside the working folder. Any existing file at the
            // target path is overwritten.
            string targetPath = ResolveImagePath(fileName)
                ?? throw new ArgumentException("Image file name must refer to a file inside the working folder.", nameof(fileName));
            byte[] encrypted = await _cryptoService.EncryptImageAsync(imageBytes, fileName, passwordBytes);
            await File.WriteAllBytesAsync(targetPath, encrypted);
            return encrypted;
        }

        /// <summary>
        /// Cached images are returned first. The cached instance is the one ClearImageCache later
        /// zeroes and disposes, and its Position is shared with every caller that receives it.
        /// </summary>
        public async Task<MemoryStream?> GetDecryptedImageStreamAsync(string imageFileName, byte[]? passwordBytes)
        {
            if (!HasUsableBasePath()) return null;
            if (_decryptedImageCache.TryGetValue(imageFileName, out var cached)) return cached;

            string? imgPath = ResolveImagePath(imageFileName);
            if (imgPath == null || !File.Exists(imgPath)) return null;

            if (IsEncryptedImageFile(imgPath))
            {
                var decBytes = await DecryptImageFileAsync(imgPath, passwordBytes);
                // This stream shares decBytes directly instead of copying it, so zeroing the cache
                // clears this array too.
                var ms = new MemoryStream(decBytes, 0, decBytes.Length, writable: false, publiclyVisible: true);
                _decryptedImageCache[imageFileName] = ms;
                return ms;
            }
            else
            {
                // Unencrypted images are read into a fresh, writable stream that is not cached, so
                // disposing it is left to the caller.
                var memStream = new MemoryStream();
                using (var fs = new FileStream(imgPath, FileMode.Open, FileAccess.Read))
                    await fs.CopyToAsync(memStream);
                memStream.Position = 0;
                return memStream;
            }
        }

        public async Task SaveImageAsync(string fileName, byte[] imageBytes, bool isEncrypted, byte[]? passwordBytes = null)
        {
            RequireBasePath();
            // Runs before path resolution and encryption, so the sanitized name is used both for
            // the file and for the crypto service. For example, "a::b.png" becomes "a__b.png".
            fileName = fileName.Replace("::", "__");
            string targetPath = ResolveImagePath(fileName)
                ?? throw new ArgumentException("Image file name must refer to a file inside the working folder.", nameof(fileName));

            if (isEncrypted)
            {
                if (passwordBytes == null || passwordBytes.Length == 0)
                    throw new InvalidOperationException("Password required to encrypt image.");

                byte[] encryptedBytes = await _cryptoService.EncryptImageAsync(imageBytes, fileName, passwordBytes);
                try
                {
                    await File.WriteAllBytesAsync(targetPath, encryptedBytes);
                }
                catch
                {
                    // Any file at the target is removed before rethrowing, and that includes an
                    // earlier image that had the same name.
                    if (File.Exists(targetPath)) File.Delete(targetPath);
                    throw;
                }
            }
            else
            {
                await File.WriteAllBytesAsync(targetPath, imageBytes);
            }
        }

        /// <summary>
        /// Returns the stored text without decrypting it, preferring .fox over .txt, and returns
        /// empty when there is no usable folder or no file.
        /// </summary>
        public async Task<string> ReadRawFileContentAsync(string fileName)
        {
            if (!HasUsableBasePath()) return string.Empty;
            
            string txtPath = GetTxtPath(fileName);
            string foxPath = GetFoxPath(fileName);

            if (File.Exists(foxPath))
                return await File.ReadAllTextAsync(foxPath);
            if (File.Exists(txtPath))
                return await File.ReadAllTextAsync(txtPath);

            return string.Empty;
        }

        internal static string NormalizePageName(string name)
        {
            // A blank name maps to the fixed name "nota". Otherwise the name is trimmed and each
            // of \ / : * ? " < > | becomes "_", so " a/b:c " becomes "a_b_c".
            if (string.IsNullOrWhiteSpace(name)) return "nota";
            return Regex.Replace(name.Trim(), @"[\\/:*?""<>|]", "_");
        }

        private string GetTxtPath(string name) => Path.Combine(_basePath, NormalizePageName(name) + ".txt");
        private string GetFoxPath(string name) => Path.Combine(_basePath, NormalizePageName(name) + ".fox");

        private string? ResolveImagePath(string imgFile)
        {
            string baseFull = Path.GetFullPath(_basePath);
            string full = Path.GetFullPath(Path.Combine(baseFull, imgFile));
            // Adding a trailing separator stops a sibling folder from passing the test. With a
            // base of "/n", the path "/n2/x.png" fails against "/n/", and "../x.png" resolves to
            // "/x.png" and returns null. A rooted imgFile replaces the base in Path.Combine and is
            // rejected unless it lies inside the folder. The comparison is ordinal, so it is
            // case-sensitive.
            string prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.Ordinal) ? full : null;
        }

        private bool IsEncryptedImageFile(string filePath)
        {
            // The file is read as text up to the first newline. A binary image whose opening bytes
            // do not spell the header counts as unencrypted.
            using var sr = new StreamReader(filePath);
            string firstLine = sr.ReadLine() ?? "";
            return firstLine.StartsWith(IMG_MAGIC, StringComparison.Ordinal);
        }

        private async Task<byte[]> DecryptImageFileAsync(string filePath, byte[]? passwordBytes)
        {
            // Encrypted image files are stored as text, so the whole file goes to the service as a
            // string.
            string content = await File.ReadAllTextAsync(filePath);
            return await _cryptoService.DecryptImageAsync(content, passwordBytes);
        }

        public void Dispose()
        {
            // Dispose can be called more than once, and only the first call clears anything. Other
            // methods do not check _disposed.
            if (!_disposed)
            {
                ClearPasswordCache();
                _disposed = true;
            }
        }

        /// <summary>
        /// The relaxed escaper leaves non-ASCII and HTML-sensitive characters unescaped. Writer and
        /// reader must share this encoder, or the same data serializes differently and the
        /// container hash no longer matches.
        /// </summary>
        private static readonly System.Text.Encodings.Web.JavaScriptEncoder s_jsonEncoder =
            System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
    }
}
