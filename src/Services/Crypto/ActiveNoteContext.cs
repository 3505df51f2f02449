/*
 * Holds the keys, salt and iteration count for an open note as one disposable unit. The
 * constructor rejects null arrays but stores the caller's arrays themselves, not copies. Dispose
 * then zeroes those same arrays in place, so every other reference to them sees zeros too.
 */
using System;
using System.Security.Cryptography;

namespace FoxNotes.Services.Crypto
{
    public sealed class ActiveNoteContext : IDisposable
    {
        public byte[] Key1 { get; }
        public byte[] Key2 { get; }
        public byte[] Salt { get; }
        public int Iterations { get; }
        public byte[] ImageDerivedKey { get; }

        private bool _disposed;

        public ActiveNoteContext(byte[] key1, byte[] key2, byte[] salt, int iterations, byte[] imageKey)
        {
            Key1 = key1 ?? throw new ArgumentNullException(nameof(key1));
            Key2 = key2 ?? throw new ArgumentNullException(nameof(key2));
            Salt = salt ?? throw new ArgumentNullException(nameof(salt));
            ImageDerivedKey = imageKey ?? throw new ArgumentNullException(nameof(imageKey));
            // Stored exactly as given, with no range check.
            Iterations = iterations;
        }

        public void Dispose()
        {
            // A second call returns here, so the arrays are wiped only once.
            if (_disposed)
                return;

            CryptographicOperations.ZeroMemory(Key1);
            CryptographicOperations.ZeroMemory(Key2);
            CryptographicOperations.ZeroMemory(Salt);
            CryptographicOperations.ZeroMemory(ImageDerivedKey);

            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
