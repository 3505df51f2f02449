/*
 * Keeps a password in a read-only SecureString and gives it out as UTF-8 bytes on request.
 * SetPassword calls Clear first, so the earlier value is disposed even if the new password is null
 * and the loop then throws. GetPasswordBytes copies through an unmanaged buffer that is zeroed and
 * freed before it returns. Wiping the returned array is left to the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace FoxNotes.Services.Crypto
{
    public sealed class SecurePasswordHolder : IDisposable
    {
        private SecureString? _securePassword;
        private bool _disposed;

        public void SetPassword(string password)
        {
            Clear();
            _securePassword = new SecureString();
            foreach (char c in password)
            {
                _securePassword.AppendChar(c);
            }
            _securePassword.MakeReadOnly();
        }

        public byte[]? GetPasswordBytes()
        {
            // Returns null both before any password is set and for an empty password, so callers
            // cannot tell these apart.
            if (_securePassword == null || _securePassword.Length == 0)
                return null;

            IntPtr bstr = Marshal.SecureStringToGlobalAllocUnicode(_securePassword);
            try
            {
                // For "café", length is 4 chars but UTF-8 gives 5 bytes, so the byte count can
                // exceed this length.
                int length = _securePassword.Length;
                char[] chars = new char[length];
                Marshal.Copy(bstr, chars, 0, length);
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(chars);
                Array.Clear(chars, 0, chars.Length); // wipe chars
                return bytes;
            }
            finally
            {
                // Runs even if copying or encoding throws, so the unmanaged plaintext copy is
                // always zeroed and freed.
                Marshal.ZeroFreeGlobalAllocUnicode(bstr);
            }
        }

        public void Clear()
        {
            if (_securePassword != null)
            {
                _securePassword.Dispose();
                _securePassword = null;
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                Clear();
                _disposed = true;
            }
        }
    }
}
