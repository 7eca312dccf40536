using System;
using System.Runtime.InteropServices.JavaScript;
using System.Threading.Tasks;
using Selbevex.Core;

namespace RalriTor.Data
{
    /// <summary>The platform's ISealingCrypto for opening sealed module packages.
    /// In a browser build the host assigns <see cref="BrowserFactory"/> (and optionally
    /// <see cref="BrowserPrepare"/>, awaited before a package is opened); elsewhere the
    /// desktop implementation is used.</summary>
    public static class SealingCrypto
    {
        public static Func<ISealingCrypto> BrowserFactory { get; set; }
        public static Func<byte[], byte[], byte[], Task> BrowserPrepare { get; set; }

        private static ISealingCrypto platform;
        /// <summary>
        /// The platform is chosen on first use and cached, so BrowserFactory must be assigned
        /// before the first package opens. Assigning it later has no effect.
        /// </summary>
        public static ISealingCrypto Platform => platform ??= Create();

        public static async Task<OpenedSealedPackage> OpenAsync(byte[] package, byte[] grantKey, byte[] signingPublicKeySpki)
        {
            ArgumentNullException.ThrowIfNull(package);
            ArgumentNullException.ThrowIfNull(grantKey);
            ArgumentNullException.ThrowIfNull(signingPublicKeySpki);
            // The delegate is read once, so a reassignment during the await cannot change which
            // one is awaited.
            var prepare = BrowserPrepare;
            // Browser hosts can do async setup here before the synchronous Open runs.
            if (prepare != null) await prepare(package, grantKey, signingPublicKeySpki).ConfigureAwait(false);
            return SealedPackage.Open(package, grantKey, signingPublicKeySpki, Platform);
        }

        private static ISealingCrypto Create()
        {
            if (OperatingSystem.IsBrowser())
            {
                // The browser host assigns the factory; without one, sealing is unavailable.
                return BrowserFactory?.Invoke() ?? new UnavailableSealingCrypto();
            }

            return new DesktopSealingCrypto();
        }
    }
}
