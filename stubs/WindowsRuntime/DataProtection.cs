/*
 * STAND-IN for Windows.Security.Cryptography.DataProtection (a Windows-only host): content shared
 * between the app and the updater is protected for this machine with ProtectedData, as Mono
 * provides it.
 */
using System.Security.Cryptography;
using System;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Security.Cryptography.DataProtection
{
    public sealed class DataProtectionProvider
    {
        public IAsyncOperation<byte[]> ProtectAsync(byte[] data) => Task.FromResult(ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine)).AsAsyncOperation();

        public IAsyncOperation<byte[]> UnprotectAsync(byte[] data) => Task.FromResult(ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine)).AsAsyncOperation();
    }
}
