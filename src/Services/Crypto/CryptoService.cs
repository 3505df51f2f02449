using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Collections.Generic;
using Konscious.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using System.Diagnostics;

namespace FoxNotes.Services.Crypto
{
    /// <summary>
    /// Notes use two layers under keys split from one 64-byte secret: ChaCha20 inside, AES-GCM
    /// outside. Images use a single AES-GCM layer with a PBKDF2-SHA256 key.
    /// </summary>
    public class CryptoService : ICryptoService
    {
        /// <summary>
        /// Text format: magic::salt::nonce::iterations::payload, with salt, nonce and payload in
        /// Base64. Salt 16 bytes gives 24 characters and nonce 12 bytes gives 16.
        /// </summary>
        private const string TEXT_MAGIC = "FoxNotesCYP";
        /// <summary>
        /// Image format: magic::fileName::salt::nonce::payload.
        /// </summary>
        private const string IMG_MAGIC = "FoxNotesCYPIMG";
        /// <summary>
        /// Changing any Argon2 setting changes every derived key, and these settings are not stored
        /// in the header, so existing notes would stop opening.
        /// </summary>
        private const int ARGON2_MEMORY = 60416;
        private const int ARGON2_ITERATIONS = 4;
        private const int ARGON2_PARALLELISM = 1;
        /// <summary>
        /// Also not stored in image lines; changing it makes existing images undecryptable.
        /// </summary>
        private const int PBKDF2_IMG_ITERATIONS = 100003;
        private const int KEY_SIZE = 32;
        /// <summary>
        /// Combined secret length: bytes 0-31 become key1 for ChaCha20, bytes 32-63 become key2 for
        /// AES-GCM.
        /// </summary>
        private const int HASH_SIZE = 64;
        private const int SALT_SIZE = 16;
        private const int NONCE_SIZE = 12;
        private const int MIN_ITERATIONS = 100000;

        /// <summary>
        /// Accepts null so finally blocks can wipe buffers that were never assigned.
        /// </summary>
        private static void Wipe(byte[]? array)
        {
            if (array != null)
            {
                CryptographicOperations.ZeroMemory(array);
            }
        }

        /// <summary>
        /// Opens a note and returns the plain text plus a context holding the keys, so later saves
        /// and reads skip key derivation. The caller owns the context keys.
        /// </summary>
        public async Task<(string plainText, ActiveNoteContext context)> OpenNoteAsync(string encryptedContent, byte[] passwordBytes)
        {
            if (string.IsNullOrEmpty(encryptedContent) || !encryptedContent.StartsWith(TEXT_MAGIC))
                throw new InvalidDataException("Invalid encrypted text format.");

            if (passwordBytes == null || passwordBytes.Length == 0)
                throw new ArgumentException("Password cannot be empty.");

            return await Task.Run(() =>
            {
                byte[]? pbkdf2Hash = null, argon2Hash = null, combinedHash = null;
                byte[]? key1 = null, key2 = null, decryptedCiphertext = null;
                byte[]? finalPlainBytes = null, authenticatedData = null;

                try
                {
                    // Exactly five parts; base64 contains no colons, so an extra "::" can only
                    // come from a malformed header.
                    var parts = encryptedContent.Split(new[] { "::" }, StringSplitOptions.None);
                    if (parts.Length != 5) throw new InvalidDataException("Malformed encrypted text header.");

                    int iterationsSha512 = int.Parse(parts[3]);
                    // Rejects headers that lower the iteration count below the minimum, before any
                    // derivation work is done.
                    if (iterationsSha512 < MIN_ITERATIONS)
                        throw new InvalidDataException("Security violation: Iteration count below minimum threshold.");

                    byte[] salt = Convert.FromBase64String(parts[1]);
                    byte[] nonce = Convert.FromBase64String(parts[2]);
                    byte[] tag = Convert.FromBase64String(parts[4]);

                    // The payload must hold at least the 16-byte AES-GCM tag; a payload of exactly
                    // 16 bytes decrypts to empty text.
                    if (salt.Length != SALT_SIZE || nonce.Length != NONCE_SIZE || tag.Length < SALT_SIZE)
                        throw new InvalidDataException("Invalid salt, nonce, or payload length.");

                    pbkdf2Hash = PBKDF2_SHA512(passwordBytes, salt, iterationsSha512, HASH_SIZE);
                    argon2Hash = Argon2idDerive(passwordBytes, salt, HASH_SIZE);

                    combinedHash = new byte[HASH_SIZE];
                    // XORing both derivations makes the secret depend on both PBKDF2 and Argon2id
                    // with the same salt.
                    for (int i = 0; i < HASH_SIZE; i++) combinedHash[i] = (byte)(pbkdf2Hash[i] ^ argon2Hash[i]);

                    // ToArray copies, so wiping combinedHash below leaves the context keys intact.
                    key1 = combinedHash.Take(KEY_SIZE).ToArray();
                    key2 = combinedHash.Skip(KEY_SIZE).Take(KEY_SIZE).ToArray();

                    // The header without the payload is authenticated, so changing the salt, nonce
                    // or iteration count fails the tag check instead of yielding wrong text.
                    authenticatedData = Encoding.UTF8.GetBytes($"{TEXT_MAGIC}::{parts[1]}::{parts[2]}::{parts[3]}");
                    // Outer layer first: AES-GCM verifies the tag before the ChaCha20 layer is
                    // undone.
                    decryptedCiphertext = AesGcmDecrypt(tag, key2, nonce, authenticatedData);
                    finalPlainBytes = ChaCha20Decrypt(decryptedCiphertext, key1, nonce);

                    string plainText = Encoding.UTF8.GetString(finalPlainBytes);

                    // The image key is derived here too, so images in an open note need no further
                    // password use.
                    byte[] derivedImgKey = PBKDF2_SHA256(passwordBytes, salt, PBKDF2_IMG_ITERATIONS, KEY_SIZE);

                    var context = new ActiveNoteContext(key1, key2, salt, iterationsSha512, derivedImgKey);

                    Wipe(pbkdf2Hash);
                    Wipe(argon2Hash);
                    Wipe(combinedHash);

                    return (plainText, context);
                }
                catch (Exception)
                {
                    // Every failure, including a malformed header, reaches callers as the same
                    // CryptographicException, so a wrong password and corrupt data look alike.
                    throw new CryptographicException("Decryption failed: Integrity error or invalid credentials.");
                }
                finally
                {
                    Wipe(pbkdf2Hash);
                    Wipe(argon2Hash);
                    Wipe(combinedHash);
                    Wipe(decryptedCiphertext);
                    Wipe(finalPlainBytes);
                    Wipe(authenticatedData);
                }
            });
        }

        /// <summary>
        /// Reads a note with keys from an earlier OpenNoteAsync or CreateContext; no password
        /// derivation happens here.
        /// </summary>
        public async Task<string> DecryptTextWithContextAsync(string encryptedContent, ActiveNoteContext context)
        {
            if (string.IsNullOrEmpty(encryptedContent) || !encryptedContent.StartsWith(TEXT_MAGIC))
                throw new InvalidDataException("Invalid encrypted text format.");

            if (context == null)
                throw new ArgumentNullException(nameof(context));

            return await Task.Run(() =>
            {
                byte[]? decryptedCiphertext = null, finalPlainBytes = null, authenticatedData = null;

                try
                {
                    var parts = encryptedContent.Split(new[] { "::" }, StringSplitOptions.None);
                    if (parts.Length != 5) throw new InvalidDataException("Malformed encrypted text header.");

                    // The salt and iteration count must match the context, since its keys were
                    // derived from those values; the salt is compared as exact Base64 text.
                    if (parts[1] != Convert.ToBase64String(context.Salt) || int.Parse(parts[3]) != context.Iterations)
                        throw new CryptographicException("Context mismatch.");

                    byte[] nonce = Convert.FromBase64String(parts[2]);
                    byte[] tag = Convert.FromBase64String(parts[4]);

                    if (nonce.Length != NONCE_SIZE || tag.Length < SALT_SIZE)
                        throw new InvalidDataException("Invalid nonce or payload length.");

                    authenticatedData = Encoding.UTF8.GetBytes($"{TEXT_MAGIC}::{parts[1]}::{parts[2]}::{parts[3]}");
                    decryptedCiphertext = AesGcmDecrypt(tag, context.Key2, nonce, authenticatedData);
                    finalPlainBytes = ChaCha20Decrypt(decryptedCiphertext, context.Key1, nonce);

                    return Encoding.UTF8.GetString(finalPlainBytes);
                }
                catch (Exception)
                {
                    throw new CryptographicException("Decryption with context failed: Integrity error or invalid context.");
                }
                finally
                {
                    Wipe(decryptedCiphertext);
                    Wipe(finalPlainBytes);
                    Wipe(authenticatedData);
                }
            });
        }

        /// <summary>
        /// Decrypts an image line to raw bytes; the filename field is skipped and only salt, nonce
        /// and payload are used.
        /// </summary>
        public async Task<byte[]> DecryptImageAsync(string encryptedContent, byte[] passwordBytes)
        {
            if (string.IsNullOrEmpty(encryptedContent))
                throw new ArgumentException("Encrypted content cannot be empty.");
            if (passwordBytes == null || passwordBytes.Length == 0)
                throw new ArgumentException("Password cannot be empty.");

            return await Task.Run(() =>
            {
                byte[]? derivedKey = null;
                byte[]? tag = null;
                byte[]? decrypted = null;
                try
                {
                    var doubleColonIndex = encryptedContent.IndexOf("::", StringComparison.Ordinal);
                    if (doubleColonIndex == -1) throw new InvalidDataException("Malformed encrypted image header.");

                    string dataPart = encryptedContent.Substring(doubleColonIndex + 2);
                    // Limiting the split to 4 keeps fileName, salt, nonce and payload aligned;
                    // EncryptImageAsync replaces "::" in names so the name never adds a split.
                    string[] parts = dataPart.Split(new[] { "::" }, 4, StringSplitOptions.None);

                    if (parts.Length != 4)
                        throw new InvalidDataException("Malformed encrypted image parts.");

                    byte[] salt = Convert.FromBase64String(parts[1]);
                    byte[] nonce = Convert.FromBase64String(parts[2]);
                    tag = Convert.FromBase64String(parts[3]);

                    if (salt.Length != SALT_SIZE || nonce.Length != NONCE_SIZE)
                        throw new InvalidDataException("Invalid salt or nonce length.");

                    derivedKey = PBKDF2_SHA256(passwordBytes, salt, PBKDF2_IMG_ITERATIONS, KEY_SIZE);
                    decrypted = AesGcmDecrypt(tag, derivedKey, nonce, null);

                    // Copied because the decrypted buffer is wiped in finally; the returned copy
                    // is not wiped and belongs to the caller.
                    byte[] pureBytes = new byte[decrypted.Length];
                    Buffer.BlockCopy(decrypted, 0, pureBytes, 0, decrypted.Length);

                    return pureBytes;
                }
                catch (Exception ex) when (!(ex is InvalidDataException || ex is ArgumentException))
                {
                    throw new CryptographicException("Decryption of image failed.", ex);
                }
                finally
                {
                    Wipe(derivedKey);
                    Wipe(tag);
                    Wipe(decrypted);
                }
            });
        }

        /// <summary>
        /// Derives the same keys as OpenNoteAsync for a given salt and iteration count, without any
        /// ciphertext; the returned keys are not wiped here.
        /// </summary>
        public ActiveNoteContext CreateContext(byte[] passwordBytes, byte[] salt, int iterations)
        {
            byte[] pbkdf2Hash = PBKDF2_SHA512(passwordBytes, salt, iterations, HASH_SIZE);
            byte[] argon2Hash = Argon2idDerive(passwordBytes, salt, HASH_SIZE);

            byte[] combinedHash = new byte[HASH_SIZE];
            for (int i = 0; i < HASH_SIZE; i++) combinedHash[i] = (byte)(pbkdf2Hash[i] ^ argon2Hash[i]);

            byte[] key1 = combinedHash.Take(KEY_SIZE).ToArray();
            byte[] key2 = combinedHash.Skip(KEY_SIZE).Take(KEY_SIZE).ToArray();
            byte[] imageKey = PBKDF2_SHA256(passwordBytes, salt, PBKDF2_IMG_ITERATIONS, KEY_SIZE);

            Wipe(pbkdf2Hash);
            Wipe(argon2Hash);
            Wipe(combinedHash);

            return new ActiveNoteContext(key1, key2, salt, iterations, imageKey);
        }

        /// <summary>
        /// A new random nonce is drawn on every save; the context keys are reused across saves, and
        /// reusing a nonce with the same key breaks both ChaCha20 and AES-GCM.
        /// </summary>
        public async Task<string> EncryptTextWithContextAsync(string plainText, ActiveNoteContext context)
        {
            return await Task.Run(() =>
            {
                byte[] nonce = RandomNumberGenerator.GetBytes(NONCE_SIZE);
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                byte[] chacha = ChaCha20Encrypt(plainBytes, context.Key1, nonce);

                string saltB64 = Convert.ToBase64String(context.Salt);
                string nonceB64 = Convert.ToBase64String(nonce);
                byte[] authenticatedData = Encoding.UTF8.GetBytes($"{TEXT_MAGIC}::{saltB64}::{nonceB64}::{context.Iterations}");
                byte[] encrypted = AesGcmEncrypt(chacha, context.Key2, nonce, authenticatedData);

                Wipe(plainBytes);
                Wipe(chacha);
                Wipe(authenticatedData);

                return $"{TEXT_MAGIC}::{saltB64}::{nonceB64}::{context.Iterations}::{Convert.ToBase64String(encrypted)}";
            });
        }

        public async Task<string> EncryptTextAsync(string plainText, byte[] passwordBytes, int iterationsSha512)
        {
            // The empty string is allowed and yields a 16-byte payload holding only the tag.
            if (plainText == null) throw new ArgumentException("Plain text cannot be null.");
            if (passwordBytes == null || passwordBytes.Length == 0) throw new ArgumentException("Password cannot be empty.");
            if (iterationsSha512 < MIN_ITERATIONS) throw new ArgumentException($"Iterations must be at least {MIN_ITERATIONS}");

            return await Task.Run(() =>
            {
                byte[]? pbkdf2Hash = null, argon2Hash = null, combinedHash = null;
                byte[]? key1 = null, key2 = null, plainBytes = null, chacha = null, encrypted = null, authenticatedData = null;

                try
                {
                    byte[] salt = RandomNumberGenerator.GetBytes(SALT_SIZE);
                    byte[] nonce = RandomNumberGenerator.GetBytes(NONCE_SIZE);

                    pbkdf2Hash = PBKDF2_SHA512(passwordBytes, salt, iterationsSha512, HASH_SIZE);
                    argon2Hash = Argon2idDerive(passwordBytes, salt, HASH_SIZE);

                    combinedHash = new byte[HASH_SIZE];
                    for (int i = 0; i < HASH_SIZE; i++) combinedHash[i] = (byte)(pbkdf2Hash[i] ^ argon2Hash[i]);

                    key1 = combinedHash.Take(KEY_SIZE).ToArray();
                    key2 = combinedHash.Skip(KEY_SIZE).Take(KEY_SIZE).ToArray();

                    plainBytes = Encoding.UTF8.GetBytes(plainText);
                    chacha = ChaCha20Encrypt(plainBytes, key1, nonce);

                    string saltB64 = Convert.ToBase64String(salt);
                    string nonceB64 = Convert.ToBase64String(nonce);
                    authenticatedData = Encoding.UTF8.GetBytes($"{TEXT_MAGIC}::{saltB64}::{nonceB64}::{iterationsSha512}");

                    encrypted = AesGcmEncrypt(chacha, key2, nonce, authenticatedData);
                    string tagB64 = Convert.ToBase64String(encrypted);

                    // Payload is ciphertext plus tag: a 100-byte note gives 116 bytes, which is
                    // 156 Base64 characters.
                    return $"{TEXT_MAGIC}::{saltB64}::{nonceB64}::{iterationsSha512}::{tagB64}";
                }
                finally
                {
                    Wipe(pbkdf2Hash);
                    Wipe(argon2Hash);
                    Wipe(combinedHash);
                    // Unlike the context paths, keys here are not kept, so they are wiped with the
                    // rest.
                    Wipe(key1);
                    Wipe(key2);
                    Wipe(plainBytes);
                    Wipe(chacha);
                    Wipe(encrypted);
                    Wipe(authenticatedData);
                }
            });
        }

        /// <summary>
        /// Password-based counterpart of DecryptTextWithContextAsync; keys are derived, used once
        /// and wiped.
        /// </summary>
        [DebuggerNonUserCode]
        public async Task<string> DecryptTextAsync(string cipherText, byte[] passwordBytes)
        {
            if (string.IsNullOrEmpty(cipherText) || !cipherText.StartsWith(TEXT_MAGIC))
                throw new InvalidDataException("Invalid encrypted text format.");

            if (passwordBytes == null || passwordBytes.Length == 0)
                throw new ArgumentException("Password cannot be empty.");

            return await Task.Run(() =>
            {
                byte[]? pbkdf2Hash = null, argon2Hash = null, combinedHash = null;
                byte[]? key1 = null, key2 = null, decryptedCiphertext = null;
                byte[]? finalPlainBytes = null, authenticatedData = null;

                try
                {
                    var parts = cipherText.Split(new[] { "::" }, StringSplitOptions.None);
                    if (parts.Length != 5) throw new InvalidDataException("Malformed encrypted text header.");

                    int iterationsSha512 = int.Parse(parts[3]);
                    if (iterationsSha512 < MIN_ITERATIONS)
                        throw new InvalidDataException("Security violation: Iteration count below minimum threshold.");

                    byte[] salt = Convert.FromBase64String(parts[1]);
                    byte[] nonce = Convert.FromBase64String(parts[2]);
                    byte[] tag = Convert.FromBase64String(parts[4]);

                    if (salt.Length != SALT_SIZE || nonce.Length != NONCE_SIZE || tag.Length < SALT_SIZE)
                        throw new InvalidDataException("Invalid salt, nonce, or payload length.");

                    pbkdf2Hash = PBKDF2_SHA512(passwordBytes, salt, iterationsSha512, HASH_SIZE);
                    argon2Hash = Argon2idDerive(passwordBytes, salt, HASH_SIZE);

                    combinedHash = new byte[HASH_SIZE];
                    for (int i = 0; i < HASH_SIZE; i++) combinedHash[i] = (byte)(pbkdf2Hash[i] ^ argon2Hash[i]);

                    key1 = combinedHash.Take(KEY_SIZE).ToArray();
                    key2 = combinedHash.Skip(KEY_SIZE).Take(KEY_SIZE).ToArray();

                    authenticatedData = Encoding.UTF8.GetBytes($"{TEXT_MAGIC}::{parts[1]}::{parts[2]}::{parts[3]}");
                    decryptedCiphertext = AesGcmDecrypt(tag, key2, nonce, authenticatedData);
                    finalPlainBytes = ChaCha20Decrypt(decryptedCiphertext, key1, nonce);

                    return Encoding.UTF8.GetString(finalPlainBytes);
                }
                catch (Exception)
                {
                    throw new CryptographicException("Decryption failed: Integrity error or invalid credentials.");
                }
                finally
                {
                    Wipe(pbkdf2Hash);
                    Wipe(argon2Hash);
                    Wipe(combinedHash);
                    Wipe(key1);
                    Wipe(key2);
                    Wipe(decryptedCiphertext);
                    Wipe(finalPlainBytes);
                    Wipe(authenticatedData);
                }
            });
        }

        public async Task<byte[]> EncryptImageAsync(byte[] imageBytes, string fileName, byte[] passwordBytes)
        {
            if (imageBytes == null || imageBytes.Length == 0)
                throw new ArgumentException("Image bytes cannot be empty.");
            if (passwordBytes == null || passwordBytes.Length == 0)
                throw new ArgumentException("Password cannot be empty.");

            // "::" is the field separator, so a name like "a::b.png" is stored as "a__b.png" to
            // keep the line splittable.
            fileName = fileName.Replace("::", "__");

            return await Task.Run(() =>
            {
                byte[]? derivedKey = null;
                byte[]? encrypted = null;
                try
                {
                    byte[] salt = RandomNumberGenerator.GetBytes(SALT_SIZE);
                    byte[] nonce = RandomNumberGenerator.GetBytes(NONCE_SIZE);

                    derivedKey = PBKDF2_SHA256(passwordBytes, salt, PBKDF2_IMG_ITERATIONS, KEY_SIZE);
                    encrypted = AesGcmEncrypt(imageBytes, derivedKey, nonce, null);

                    // The filename is written in plain text and is not part of the AES-GCM
                    // associated data.
                    string encryptedLine = $"{IMG_MAGIC}::{fileName}::{Convert.ToBase64String(salt)}::{Convert.ToBase64String(nonce)}::{Convert.ToBase64String(encrypted)}";
                    return Encoding.UTF8.GetBytes(encryptedLine);
                }
                finally
                {
                    Wipe(derivedKey);
                    Wipe(encrypted);
                }
            });
        }

        /// <summary>
        /// Unlike DecryptImageAsync, this checks the image magic before parsing.
        /// </summary>
        [DebuggerNonUserCode]
        public async Task<MemoryStream> DecryptImageToStreamAsync(string encryptedContent, byte[] passwordBytes)
        {
            if (string.IsNullOrEmpty(encryptedContent)) throw new ArgumentException("Encrypted content cannot be empty.");
            if (!encryptedContent.StartsWith(IMG_MAGIC)) throw new InvalidDataException("Invalid encrypted image format.");

            return await Task.Run(() =>
            {
                byte[]? derivedKey = null;
                byte[]? decryptedTagged = null;
                try
                {
                    int doubleColonIndex = encryptedContent.IndexOf("::", StringComparison.Ordinal);
                    if (doubleColonIndex == -1) throw new InvalidDataException("Malformed encrypted image header.");

                    string dataPart = encryptedContent.Substring(doubleColonIndex + 2);
                    string[] parts = dataPart.Split(new[] { "::" }, 4, StringSplitOptions.None);

                    if (parts.Length != 4) throw new InvalidDataException("Malformed encrypted image parts.");

                    byte[] salt = Convert.FromBase64String(parts[1]);
                    byte[] nonce = Convert.FromBase64String(parts[2]);
                    byte[] tag = Convert.FromBase64String(parts[3]);

                    if (salt.Length != SALT_SIZE || nonce.Length != NONCE_SIZE)
                        throw new InvalidDataException("Invalid salt or nonce length.");

                    derivedKey = PBKDF2_SHA256(passwordBytes, salt, PBKDF2_IMG_ITERATIONS, KEY_SIZE);
                    decryptedTagged = AesGcmDecrypt(tag, derivedKey, nonce, null);

                    byte[] pureBytes = new byte[decryptedTagged.Length];
                    Buffer.BlockCopy(decryptedTagged, 0, pureBytes, 0, decryptedTagged.Length);

                    // The stream is read-only and does not expose its buffer, so GetBuffer throws
                    // for callers.
                    return new MemoryStream(pureBytes, 0, pureBytes.Length, false, false);
                }
                catch (Exception ex) when (!(ex is InvalidDataException || ex is ArgumentException))
                {
                    throw new CryptographicException("Error during image decryption.", ex);
                }
                finally
                {
                    Wipe(derivedKey);
                    Wipe(decryptedTagged);
                }
            });
        }

        /// <summary>
        /// Re-encrypts the note text and each image line under the new password. The text gets a
        /// fresh salt and nonce, and each image gets its own new salt and nonce.
        /// </summary>
        public async Task<(string newEncryptedFullText, List<ReencryptedImage> reencryptedImages)> ReencryptNoteAsync(
            string currentEncryptedText,
            List<string> currentEncryptedImages,
            byte[] oldPasswordBytes,
            byte[] newPasswordBytes,
            int newIterationsSha512)
        {
            string plainText = await DecryptTextAsync(currentEncryptedText, oldPasswordBytes);
            string newEncryptedText = await EncryptTextAsync(plainText, newPasswordBytes, newIterationsSha512);

            var reencryptedImages = new List<ReencryptedImage>();

            foreach (var imgLine in currentEncryptedImages)
            {
                byte[]? oldDerivedKey = null;
                byte[]? plainImageData = null;
                byte[]? newDerivedKey = null;
                byte[]? newEncryptedData = null;

                try
                {
                    var parts = imgLine.Split(new[] { "::" }, StringSplitOptions.None);
                    // Lines that are not image lines, or that have short or wrong-length fields,
                    // are skipped and left out of the result; base64 or tag failures throw and
                    // abort the whole call.
                    if (parts.Length < 5 || !parts[0].Equals(IMG_MAGIC)) continue;

                    string fileName = parts[1];
                    byte[] oldSalt = Convert.FromBase64String(parts[2]);
                    byte[] oldNonce = Convert.FromBase64String(parts[3]);
                    byte[] oldTag = Convert.FromBase64String(parts[4]);

                    if (oldSalt.Length != SALT_SIZE || oldNonce.Length != NONCE_SIZE) continue;

                    oldDerivedKey = PBKDF2_SHA256(oldPasswordBytes, oldSalt, PBKDF2_IMG_ITERATIONS, KEY_SIZE);
                    plainImageData = AesGcmDecrypt(oldTag, oldDerivedKey, oldNonce, null);

                    byte[] newSalt = RandomNumberGenerator.GetBytes(SALT_SIZE);
                    byte[] newNonce = RandomNumberGenerator.GetBytes(NONCE_SIZE);

                    newDerivedKey = PBKDF2_SHA256(newPasswordBytes, newSalt, PBKDF2_IMG_ITERATIONS, KEY_SIZE);
                    newEncryptedData = AesGcmEncrypt(plainImageData, newDerivedKey, newNonce, null);

                    var newImgLine = $"{IMG_MAGIC}::{fileName}::{Convert.ToBase64String(newSalt)}::{Convert.ToBase64String(newNonce)}::{Convert.ToBase64String(newEncryptedData)}";
                    reencryptedImages.Add(new ReencryptedImage
                    {
                        OriginalEncryptedLine = imgLine,
                        NewEncryptedContent = newImgLine,
                        FileName = fileName
                    });
                }
                finally
                {
                    Wipe(oldDerivedKey);
                    Wipe(plainImageData);
                    Wipe(newDerivedKey);
                    Wipe(newEncryptedData);
                }
            }

            return (newEncryptedText, reencryptedImages);
        }

        private static byte[] PBKDF2_SHA512(byte[] passwordBytes, byte[] salt, int iterations, int outputLength)
        {
            return Rfc2898DeriveBytes.Pbkdf2(passwordBytes, salt, iterations, HashAlgorithmName.SHA512, outputLength);
        }

        private static byte[] PBKDF2_SHA256(byte[] passwordBytes, byte[] salt, int iterations, int outputLength)
        {
            return Rfc2898DeriveBytes.Pbkdf2(passwordBytes, salt, iterations, HashAlgorithmName.SHA256, outputLength);
        }

        private static byte[] Argon2idDerive(byte[] passwordBytes, byte[] salt, int hashLength)
        {
            // Disposed after use; parallelism, iterations and memory must equal the values used
            // when the note was written.
            using var argon2 = new Argon2id(passwordBytes);
            argon2.Salt = salt;
            argon2.DegreeOfParallelism = ARGON2_PARALLELISM;
            argon2.Iterations = ARGON2_ITERATIONS;
            argon2.MemorySize = ARGON2_MEMORY;
            return argon2.GetBytes(hashLength);
        }

        private static byte[] ChaCha20Encrypt(byte[] plain, byte[] key, byte[] nonce)
        {
            // The RFC 7539 variant takes the 12-byte nonce used here; as a stream cipher its
            // output length equals its input length.
            var engine = new ChaCha7539Engine();
            engine.Init(true, new ParametersWithIV(new KeyParameter(key), nonce));
            byte[] output = new byte[plain.Length];
            engine.ProcessBytes(plain, 0, plain.Length, output, 0);
            return output;
        }

        private static byte[] ChaCha20Decrypt(byte[] ciphertext, byte[] key, byte[] nonce)
        {
            var engine = new ChaCha7539Engine();
            engine.Init(false, new ParametersWithIV(new KeyParameter(key), nonce));
            byte[] output = new byte[ciphertext.Length];
            engine.ProcessBytes(ciphertext, 0, ciphertext.Length, output, 0);
            return output;
        }

        /// <summary>
        /// Returns ciphertext followed by the 16-byte tag, the layout AesGcmDecrypt expects.
        /// </summary>
        private static byte[] AesGcmEncrypt(byte[] plain, byte[] key, byte[] nonce, byte[]? associatedData = null)
        {
            using var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            byte[] cipherText = new byte[plain.Length];
            byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];

            if (associatedData != null)
            {
                aesGcm.Encrypt(nonce, plain, cipherText, tag, associatedData);
            }
            else
            {
                aesGcm.Encrypt(nonce, plain, cipherText, tag);
            }

            var result = new byte[cipherText.Length + tag.Length];
            Buffer.BlockCopy(cipherText, 0, result, 0, cipherText.Length);
            Buffer.BlockCopy(tag, 0, result, cipherText.Length, tag.Length);
            return result;
        }

        [DebuggerNonUserCode]
        private static byte[] AesGcmDecrypt(byte[] cipherWithTag, byte[] key, byte[] nonce, byte[]? associatedData = null)
        {
            // A buffer shorter than the tag cannot be valid; exactly 16 bytes means an empty
            // plaintext.
            if (cipherWithTag.Length < AesGcm.TagByteSizes.MaxSize) throw new InvalidDataException("Ciphertext too short.");
            // Example: 116 bytes splits into 100 bytes of ciphertext and the last 16 bytes as the
            // tag.
            int cipherLen = cipherWithTag.Length - AesGcm.TagByteSizes.MaxSize;
            var cipher = new byte[cipherLen];
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];
            Buffer.BlockCopy(cipherWithTag, 0, cipher, 0, cipherLen);
            Buffer.BlockCopy(cipherWithTag, cipherLen, tag, 0, AesGcm.TagByteSizes.MaxSize);

            using var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            byte[] plain = new byte[cipher.Length];

            try
            {
                if (associatedData != null)
                {
                    aesGcm.Decrypt(nonce, cipher, tag, plain, associatedData);
                }
                else
                {
                    aesGcm.Decrypt(nonce, cipher, tag, plain);
                }
            }
            catch (AuthenticationTagMismatchException)
            {
                // On a tag mismatch the output buffer is zeroed before throwing, so no unverified
                // bytes remain.
                Wipe(plain);
                throw new CryptographicException("Decryption failed: Authentication tag mismatch.");
            }
            return plain;
        }
    }
}
