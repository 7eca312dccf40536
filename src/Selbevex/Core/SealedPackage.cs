using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selbevex.Core;

/// <summary>
/// A sealed store package (.ezmod): <c>"EZMD"</c>, a signed JSON <see cref="SealedHeader"/> and an
/// AES-GCM encrypted body. Layout: magic, int32 header length, header, int32 signature length,
/// signature (ECDSA P-256/SHA-256 over everything before it and the body), 12-byte nonce, 16-byte
/// tag, ciphertext. The body key is in the header, wrapped (AES-GCM, nonce|tag|key) under the grant
/// key that signing in (or a listen session) gives; the header is the body's associated data.
/// </summary>
public static class SealedPackage
{
    private static readonly byte[] Magic = "EZMD"u8.ToArray();

    /// <summary>Verifies and decrypts a package. Throws <see cref="SealedPackageException"/> when it does not open.</summary>
    public static OpenedSealedPackage Open(byte[] package, byte[] grantKey, byte[] signingPublicKeySpki, ISealingCrypto crypto)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(crypto);
        var span = package.AsSpan();
        if (span.Length < 12 || !span[..4].SequenceEqual(Magic)) throw new SealedPackageException("This is not a sealed module package.");
        int headerLength = Length(span, 4);
        int signatureAt = 8 + headerLength;
        int signatureLength = Length(span, signatureAt);
        int bodyAt = signatureAt + 4 + signatureLength;
        if (bodyAt + 28 > span.Length) throw new SealedPackageException("The package is cut short.");

        var headerBytes = span.Slice(8, headerLength).ToArray();
        var signed = new byte[signatureAt + span.Length - bodyAt];
        span[..signatureAt].CopyTo(signed);
        span[bodyAt..].CopyTo(signed.AsSpan(signatureAt));
        if (!crypto.Verify(signed, span.Slice(signatureAt + 4, signatureLength).ToArray(), signingPublicKeySpki))
            throw new SealedPackageException("The package's signature does not verify: it was not issued by the store, or it was changed.");

        SealedHeader header;
        byte[] wrapped;
        try
        {
            header = JsonSerializer.Deserialize<SealedHeader>(headerBytes, SongSerializer.JsonOptions) ?? throw new JsonException("empty header");
            wrapped = Convert.FromBase64String(header.WrappedKey);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw new SealedPackageException("The package header is damaged: " + ex.Message);
        }
        if (wrapped.Length != 60) throw new SealedPackageException("The package carries no usable key.");
        var bodyKey = crypto.Decrypt(grantKey, wrapped[..12], wrapped[28..], wrapped[12..28], Encoding.UTF8.GetBytes(header.Flc));
        var body = crypto.Decrypt(bodyKey, span.Slice(bodyAt, 12).ToArray(), span[(bodyAt + 28)..].ToArray(),
            span.Slice(bodyAt + 12, 16).ToArray(), headerBytes);
        return new OpenedSealedPackage(header, body);
    }

    private static int Length(ReadOnlySpan<byte> span, int at)
    {
        if (at + 4 > span.Length) throw new SealedPackageException("The package is cut short.");
        int n = BinaryPrimitives.ReadInt32LittleEndian(span[at..]);
        return n < 0 || at + 4 + n > span.Length ? throw new SealedPackageException("The package is cut short.") : n;
    }
}

/// <summary>Platform crypto that opens sealed packages.</summary>
public interface ISealingCrypto
{
    /// <summary>True when <paramref name="signature"/> (IEEE P1363) signs <paramref name="data"/> under the SPKI key.</summary>
    bool Verify(byte[] data, byte[] signature, byte[] signingPublicKeySpki);

    /// <summary>AES-GCM decryption; throws <see cref="SealedPackageException"/> when the key or data is wrong.</summary>
    byte[] Decrypt(byte[] key, byte[] nonce, byte[] ciphertext, byte[] tag, byte[] associatedData);
}

/// <summary>.NET's own ECDSA and AES-GCM.</summary>
public class DesktopSealingCrypto : ISealingCrypto
{
    /// <inheritdoc/>
    public bool Verify(byte[] data, byte[] signature, byte[] signingPublicKeySpki)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(signingPublicKeySpki, out _);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException ex)
        {
            throw new SealedPackageException("The signing key is not usable: " + ex.Message);
        }
    }

    /// <inheritdoc/>
    public byte[] Decrypt(byte[] key, byte[] nonce, byte[] ciphertext, byte[] tag, byte[] associatedData)
    {
        var plain = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, tag.Length);
            aes.Decrypt(nonce, ciphertext, tag, plain, associatedData);
            return plain;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            throw new SealedPackageException("The package does not open with this account's key.");
        }
    }
}

/// <summary>Where no platform crypto exists: every operation refuses.</summary>
public class UnavailableSealingCrypto : ISealingCrypto
{
    private const string Message = "Sealed packages cannot be opened in this build: sealing is unavailable.";

    /// <inheritdoc/>
    public bool Verify(byte[] data, byte[] signature, byte[] signingPublicKeySpki) => throw new SealedPackageException(Message);

    /// <inheritdoc/>
    public byte[] Decrypt(byte[] key, byte[] nonce, byte[] ciphertext, byte[] tag, byte[] associatedData) => throw new SealedPackageException(Message);
}

/// <summary>A package that cannot be opened or installed.</summary>
public class SealedPackageException(string message) : Exception(message);

/// <summary>A verified, decrypted package.</summary>
public class OpenedSealedPackage(SealedHeader header, byte[] bundle)
{
    /// <summary>The signed header.</summary>
    public SealedHeader Header { get; } = header;

    /// <summary>The decrypted body (a <see cref="SealedBundle"/>, or a content pack's zip).</summary>
    public byte[] Bundle { get; } = bundle;
}

/// <summary>The grant under which a package opens.</summary>
public enum ModuleGrant
{
    /// <summary>A bought edition.</summary>
    Edition,
    /// <summary>Given by an artist group to its members.</summary>
    Artist,
    /// <summary>The module's own author.</summary>
    MachinisticAuthor,
}

/// <summary>The signed header of a package: the product, the grant and the versions.</summary>
public class SealedHeader
{
    /// <summary>Four-letter product code.</summary>
    public string Flc { get; set; } = "";

    /// <summary>Product name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Author's name.</summary>
    public string AuthorName { get; set; } = "";

    /// <summary>The module definition's id.</summary>
    public Guid ModuleId { get; set; }

    /// <summary>Instrument or effect.</summary>
    public ChainDeviceKind Kind { get; set; }

    /// <summary>What the package grants.</summary>
    public SealedGrant Grant { get; set; } = new();

    /// <summary>What kind of product it is.</summary>
    public SealedProduct Product { get; set; } = new();

    /// <summary>Every version the package holds.</summary>
    public List<SealedVersion> Versions { get; set; } = new();

    /// <summary>The body key wrapped under the grant key, base64.</summary>
    public string WrappedKey { get; set; } = "";

    /// <summary>The highest version.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public SealedVersion? Latest => Versions.MaxBy(v => v.N);

    /// <summary>Version <paramref name="n"/>, or null.</summary>
    public SealedVersion? FindVersion(int n) => Versions.Find(v => v.N == n);

    /// <summary>A device reference to version <paramref name="version"/>.</summary>
    public ModuleRef ToRef(int version, ModulePinPolicy policy) => InstalledModuleEntry.FromHeader(this, default, 0).ToRef(version, policy);
}

/// <summary>The grant part of a header.</summary>
public class SealedGrant
{
    /// <summary>False for a listen package, bound to one session.</summary>
    public bool IsAccountBound { get; set; }

    /// <summary>The grant.</summary>
    public ModuleGrant Grant { get; set; }

    /// <summary>The grant as the gates read it.</summary>
    public ModuleGrant ToModuleGrant() => Grant;
}

/// <summary>The product part of a header.</summary>
public class SealedProduct
{
    /// <summary>A content pack for the pack browser.</summary>
    public bool IsContentPack { get; set; }

    /// <summary>A preset pack for another module.</summary>
    public bool IsPresetPack { get; set; }
}

/// <summary>One numbered version of a sealed product.</summary>
public class SealedVersion
{
    /// <summary>Version number, from 1.</summary>
    public int N { get; set; }

    /// <summary>Withdrawn by its author.</summary>
    public bool Yanked { get; set; }

    /// <summary>Hash of its public interface (see <see cref="Core.InterfaceHash"/>).</summary>
    public string? InterfaceHash { get; set; }

    /// <summary>What its licence permits; null when the header does not say, which permits nothing.</summary>
    public ModulePermissions? Permissions { get; set; }
}

/// <summary>A decrypted module body: a zip of <c>bundle.json</c> (the versions) and <c>assets/&lt;sha256&gt;</c>.</summary>
public class SealedBundle
{
    private readonly Dictionary<string, byte[]> assets;

    private SealedBundle(List<SealedBundleVersion> versions, Dictionary<string, byte[]> assets)
    {
        Versions = versions;
        this.assets = assets;
    }

    /// <summary>The versions, oldest first.</summary>
    public List<SealedBundleVersion> Versions { get; }

    /// <summary>Reads a body; throws <see cref="SealedPackageException"/> when it is not one.</summary>
    public static SealedBundle Read(byte[] bundle)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bundle, writable: false), ZipArchiveMode.Read);
            var entry = zip.GetEntry("bundle.json") ?? throw new SealedPackageException("The package holds no modules.");
            List<SealedBundleVersion> versions;
            using (var json = entry.Open())
                versions = JsonSerializer.Deserialize<List<SealedBundleVersion>>(json, SongSerializer.JsonOptions) ?? new();
            versions.Sort((a, b) => a.N.CompareTo(b.N));
            var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in zip.Entries.Where(e => e.FullName.StartsWith("assets/", StringComparison.Ordinal)))
            {
                using var stream = item.Open();
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                assets[item.FullName["assets/".Length..]] = copy.ToArray();
            }
            return new SealedBundle(versions, assets);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException)
        {
            throw new SealedPackageException("The package body is damaged: " + ex.Message);
        }
    }

    /// <summary>Version <paramref name="n"/>, or null.</summary>
    public SealedBundleVersion? FindVersion(int n) => Versions.Find(v => v.N == n);

    /// <summary>The asset stored under its SHA-256, or null.</summary>
    public byte[]? Asset(string sha256) => assets.GetValueOrDefault(sha256 ?? "");
}

/// <summary>One version inside a sealed bundle.</summary>
public class SealedBundleVersion
{
    /// <summary>Version number.</summary>
    public int N { get; set; }

    /// <summary>The module and the definitions it nests.</summary>
    public List<ModuleDefinition> Definitions { get; set; } = new();

    /// <summary>Its manifest.</summary>
    public ModuleBundleManifest? Manifest { get; set; }

    /// <summary>Its factory presets.</summary>
    public List<Preset> Presets { get; set; } = new();

    /// <summary>Its panel.</summary>
    public ModuleUiLayout? Layout { get; set; }

    /// <summary>Images, stored as assets.</summary>
    public List<SealedImageRef> Images { get; set; } = new();

    /// <summary>The definition with the product's module id, else the first.</summary>
    public ModuleDefinition? Primary(Guid moduleId) => Definitions.Find(d => d.Id == moduleId) ?? Definitions.FirstOrDefault();
}

/// <summary>An image of a bundle version, by asset hash.</summary>
public class SealedImageRef
{
    /// <summary>SHA-256 of the bytes.</summary>
    public string Sha256 { get; set; } = "";

    /// <summary>The asset id the panel names.</summary>
    public Guid Id { get; set; }

    /// <summary>File name.</summary>
    public string Name { get; set; } = "";
}
