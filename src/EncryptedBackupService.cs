/*
 * Packs application data into encrypted envelope files with AES-GCM and unpacks them again. The
 * per-machine path reads the database file and encrypts it with a key derived from the user name,
 * machine name, seed tag and a random secret kept in the user's profile. Its restore writes a new
 * database file rather than replacing the live one. The portable path zips the data folder, leaving
 * out excluded files, and encrypts the zip with a password-derived key. Its restore decrypts,
 * extracts to a temporary staging folder, then copies file by file into the target, saving any file
 * it overwrites and noting any file it adds for rollback. Both envelopes share one layout: magic
 * bytes, a zero byte, salt, nonce, tag, ciphertext.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using FortuneKit.Application.Operations;

namespace FortuneKit.Security;

/// <summary>
/// Magic is written at the start of every envelope and bound as associated data, and KeySeedTag
/// feeds both key derivations, so changing either makes existing backups unreadable.
/// BackupFilePrefix only shapes file names.
/// </summary>
public sealed record BackupFormatOptions(
    string Magic,
    string KeySeedTag,
    string BackupFilePrefix);

public sealed class EncryptedBackupService : IApplicationBackupService, IPortableApplicationBackupService
{
    private readonly string _sourceDatabasePath;
    private readonly BackupFormatOptions _format;
    /// <summary>
    /// May be null; only the portable backup needs it, and CreatePortableBackupAsync throws
    /// DirectoryNotFoundException when it is null, blank or missing.
    /// </summary>
    private readonly string? _sourceDataRoot;
    /// <summary>
    /// The envelope header is the magic length plus 1 + 16 + 12 + 16 = 45 bytes; with a 4-byte
    /// magic, for example, the ciphertext starts at offset 49.
    /// </summary>
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    /// <summary>
    /// The password-based key gets more PBKDF2 rounds than the machine-bound key, since its only
    /// secret is a user-chosen password.
    /// </summary>
    private const int Iterations = 120_000;
    private const int PortableIterations = 300_000;

    public EncryptedBackupService(
        string sourceDatabasePath,
        BackupFormatOptions format,
        string? sourceDataRoot = null)
    {
        _sourceDatabasePath = sourceDatabasePath;
        _format = format;
        _sourceDataRoot = sourceDataRoot;
    }

    public async Task<BackupResultDto> CreateBackupAsync(
        string destinationDirectory,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(destinationDirectory))
        {
            throw new ArgumentException("Destination directory is required.", nameof(destinationDirectory));
        }

        Directory.CreateDirectory(destinationDirectory);
        // A missing database is not an error: the empty payload still encrypts, giving a
        // header-only envelope, and restoring it yields a zero-byte .db file.
        byte[] payload = File.Exists(_sourceDatabasePath)
            ? await ReadSharedAsync(_sourceDatabasePath, cancellationToken)
            : [];

        byte[] envelope = Encrypt(payload);
        string outputPath = Path.Combine(
            destinationDirectory,
            $"{_format.BackupFilePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.backup");

        await File.WriteAllBytesAsync(outputPath, envelope, cancellationToken);
        // File.Exists is checked again here only to choose the message; the envelope was already
        // written either way.
        return new BackupResultDto(
            outputPath,
            envelope.Length,
            DateTimeOffset.Now,
            File.Exists(_sourceDatabasePath) ? "暗号化バックアップを作成しました。" : "DB未作成のため空バックアップを作成しました。");
    }

    public async Task<BackupResultDto> RestoreBackupAsync(
        string backupPath,
        string restoreDirectory,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(backupPath))
        {
            throw new FileNotFoundException("Backup file not found.", backupPath);
        }

        if (string.IsNullOrWhiteSpace(restoreDirectory))
        {
            throw new ArgumentException("Restore directory is required.", nameof(restoreDirectory));
        }

        Directory.CreateDirectory(restoreDirectory);
        // Decrypt throws before any file is written if the header is wrong or authentication
        // fails, so a bad backup leaves the restore folder without a new file.
        byte[] payload = Decrypt(await File.ReadAllBytesAsync(backupPath, cancellationToken));
        // Restores to a new timestamped file and never writes to _sourceDatabasePath, so the live
        // database is left as it is.
        string restorePath = Path.Combine(restoreDirectory, $"restored-{_format.BackupFilePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.db");

        await File.WriteAllBytesAsync(restorePath, payload, cancellationToken);
        return new BackupResultDto(restorePath, payload.Length, DateTimeOffset.Now, "バックアップを復元用DBとして展開しました。");
    }

    public async Task<BackupResultDto> CreatePortableBackupAsync(
        string destinationDirectory,
        string recoveryPassword,
        CancellationToken cancellationToken = default)
    {
        ValidateRecoveryPassword(recoveryPassword);
        if (string.IsNullOrWhiteSpace(_sourceDataRoot) || !Directory.Exists(_sourceDataRoot))
        {
            throw new DirectoryNotFoundException("バックアップ対象のアプリデータフォルダが見つかりません。");
        }

        Directory.CreateDirectory(destinationDirectory);
        // The whole archive is built in memory, so memory use grows with the size of the data
        // folder.
        byte[] archive = CreateDataArchive(_sourceDataRoot, cancellationToken);
        byte[] envelope = EncryptPortable(archive, recoveryPassword);
        string outputPath = Path.Combine(destinationDirectory, $"{_format.BackupFilePrefix}-portable-{DateTime.Now:yyyyMMdd-HHmmss}.backup");
        await File.WriteAllBytesAsync(outputPath, envelope, cancellationToken);
        // Clears the plaintext zip after the encrypted copy is on disk; the envelope holds only
        // ciphertext and needs no clearing.
        CryptographicOperations.ZeroMemory(archive);
        return new BackupResultDto(outputPath, envelope.LongLength, DateTimeOffset.Now,
            "別PCへ復元できる業務データ一式の暗号化バックアップを作成しました。復元パスワードを安全に保管してください。");
    }

    public async Task<BackupResultDto> RestorePortableBackupAsync(
        string backupPath,
        string targetDataRoot,
        string recoveryPassword,
        CancellationToken cancellationToken = default)
    {
        ValidateRecoveryPassword(recoveryPassword);
        if (!File.Exists(backupPath))
        {
            throw new FileNotFoundException("バックアップファイルが見つかりません。", backupPath);
        }

        if (string.IsNullOrWhiteSpace(targetDataRoot))
        {
            throw new ArgumentException("復元先が指定されていません。", nameof(targetDataRoot));
        }

        byte[] envelope = await File.ReadAllBytesAsync(backupPath, cancellationToken);
        // Decryption happens before any folder is created, so a wrong password throws without
        // touching targetDataRoot.
        byte[] archive = DecryptPortable(envelope, recoveryPassword);
        string staging = Path.Combine(Path.GetTempPath(), $"sanmei-restore-{Guid.NewGuid():N}");
        string rollback = Path.Combine(Path.GetTempPath(), $"sanmei-rollback-{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);
        Directory.CreateDirectory(targetDataRoot);
        Directory.CreateDirectory(rollback);
        List<string> created = [];
        try
        {
            // Extracting to staging first means a corrupt or hostile archive fails before any
            // target file changes.
            ExtractArchiveSafely(archive, staging);
            foreach (string source in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string relative = Path.GetRelativePath(staging, source);
                string target = Path.GetFullPath(Path.Combine(targetDataRoot, relative));
                // Checks again against the real target, because relative paths from staging are
                // combined with a different root.
                EnsureInside(targetDataRoot, target);
                // Files about to be overwritten are copied into rollback, under the same relative
                // path, and new files are noted, so the catch block can put back the first and
                // delete the second.
                if (File.Exists(target))
                {
                    string saved = Path.Combine(rollback, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                    File.Copy(target, saved, true);
                }
                else
                {
                    created.Add(target);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target, true);
            }
        }
        catch
        {
            // On any failure, including cancellation, each file the loop added is deleted and each
            // saved original is copied back over whatever the loop wrote; the original exception
            // is then rethrown.
            foreach (string added in created)
            {
                if (File.Exists(added)) File.Delete(added);
            }
            foreach (string saved in Directory.EnumerateFiles(rollback, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(targetDataRoot, Path.GetRelativePath(rollback, saved));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(saved, target, true);
            }
            throw;
        }
        finally
        {
            // Runs on success and failure alike: the decrypted archive is cleared and both
            // temporary folders are removed.
            CryptographicOperations.ZeroMemory(archive);
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            if (Directory.Exists(rollback)) Directory.Delete(rollback, true);
        }
        // The reported size is the envelope's length, not the size of the restored files.
        return new BackupResultDto(targetDataRoot, envelope.LongLength, DateTimeOffset.Now,
            "業務データを復元しました。アプリを再起動してください。復元中に失敗した場合は自動的に復元前の状態へ戻します。");
    }

    private static async Task<byte[]> ReadSharedAsync(string path, CancellationToken cancellationToken)
    {
        // FileShare.ReadWrite and Delete let the read succeed while another process holds the
        // database open for writing.
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true);
        using MemoryStream buffer = new();
        await stream.CopyToAsync(buffer, cancellationToken);
        return buffer.ToArray();
    }

    private byte[] Encrypt(byte[] payload)
    {
        // A new random salt per backup gives every file its own key, so the random nonce is never
        // reused under the same key.
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] key = DeriveKey(salt);
        byte[] ciphertext = new byte[payload.Length];
        byte[] tag = new byte[TagSize];

        using var aesGcm = new AesGcm(key, TagSize);
        // The magic is passed as associated data, so the tag also covers the header bytes that
        // identify the format.
        aesGcm.Encrypt(nonce, payload, ciphertext, tag, Encoding.UTF8.GetBytes(_format.Magic));

        using var stream = new MemoryStream();
        stream.Write(Encoding.ASCII.GetBytes(_format.Magic));
        stream.WriteByte(0);
        stream.Write(salt);
        stream.Write(nonce);
        stream.Write(tag);
        stream.Write(ciphertext);
        return stream.ToArray();
    }

    private byte[] Decrypt(byte[] envelope)
    {
        byte[] magic = Encoding.ASCII.GetBytes(_format.Magic);
        // The minimum is a bare header with zero ciphertext bytes, which is exactly what an
        // empty-database backup produces.
        if (envelope.Length < magic.Length + 1 + SaltSize + NonceSize + TagSize)
        {
            throw new InvalidOperationException("Backup file is too short.");
        }

        // The zero byte after the magic must match too, so a file whose magic is only a prefix of
        // the expected one is rejected.
        if (!envelope.Take(magic.Length).SequenceEqual(magic) || envelope[magic.Length] != 0)
        {
            throw new InvalidOperationException("Backup file format is invalid.");
        }

        int cursor = magic.Length + 1;
        byte[] salt = envelope.AsSpan(cursor, SaltSize).ToArray();
        cursor += SaltSize;
        byte[] nonce = envelope.AsSpan(cursor, NonceSize).ToArray();
        cursor += NonceSize;
        byte[] tag = envelope.AsSpan(cursor, TagSize).ToArray();
        cursor += TagSize;
        byte[] cipherText = envelope.AsSpan(cursor).ToArray();

        byte[] plaintext = new byte[cipherText.Length];
        byte[] key = DeriveKey(salt);

        // A wrong tag, key or header makes AesGcm throw a CryptographicException. Backups made
        // before the profile secret joined the key are tried once more without it; that second
        // exception is not caught here, unlike in DecryptPortable.
        try
        {
            using var aesGcm = new AesGcm(key, TagSize);
            aesGcm.Decrypt(nonce, cipherText, tag, plaintext, Encoding.UTF8.GetBytes(_format.Magic));
        }
        catch (CryptographicException)
        {
            using var aesGcm = new AesGcm(DeriveKey(salt, withProfileSecret: false), TagSize);
            aesGcm.Decrypt(nonce, cipherText, tag, plaintext, Encoding.UTF8.GetBytes(_format.Magic));
        }

        return plaintext;
    }

    private byte[] DeriveKey(byte[] salt, bool withProfileSecret = true)
    {
        // Renaming the account or the computer changes this seed, so backups made before the
        // rename can no longer be opened. The names are not secret; the profile secret is what
        // keeps the key from being worked out from them.
        string seed = $"{Environment.UserName}|{Environment.MachineName}|{_format.KeySeedTag}";
        if (withProfileSecret) seed += "|" + Convert.ToBase64String(LoadProfileSecret());
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(seed), salt, Iterations, HashAlgorithmName.SHA256, KeySize);
    }

    /// <summary>
    /// Reads the random secret kept in this user's local application data folder, creating it on
    /// first use, readable by its owner alone on Unix. Without it, machine-bound backups made since
    /// it was created can no longer be opened.
    /// </summary>
    private static byte[] LoadProfileSecret()
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        string path = Path.Combine(profile, "FortuneKit", "backup.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] secret = RandomNumberGenerator.GetBytes(KeySize);
        FileStreamOptions options = new() { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using FileStream stream = new(path, options);
        stream.Write(secret);
        return secret;
    }

    private byte[] EncryptPortable(byte[] payload, string password)
    {
        // The suffix gives portable envelopes a different magic and different associated data, so
        // neither kind of file can be opened by the other kind's method.
        byte[] magicBytes = Encoding.ASCII.GetBytes(_format.Magic + "_PORTABLE_V2");
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] key = DerivePortableKey(password, salt);
        byte[] cipher = new byte[payload.Length];
        byte[] tag = new byte[TagSize];
        using AesGcm aes = new(key, TagSize);
        aes.Encrypt(nonce, payload, cipher, tag, magicBytes);
        // The key is cleared as soon as encryption is done, since it is derived only from the
        // password and salt.
        CryptographicOperations.ZeroMemory(key);
        using MemoryStream output = new();
        output.Write(magicBytes);
        output.WriteByte(0);
        output.Write(salt);
        output.Write(nonce);
        output.Write(tag);
        output.Write(cipher);
        return output.ToArray();
    }

    private byte[] DecryptPortable(byte[] envelope, string password)
    {
        byte[] magicBytes = Encoding.ASCII.GetBytes(_format.Magic + "_PORTABLE_V2");
        // Length, magic and separator byte are all checked before any slicing, so the spans below
        // cannot run past the end.
        if (envelope.Length < magicBytes.Length + 1 + SaltSize + NonceSize + TagSize ||
            !envelope.AsSpan(0, magicBytes.Length).SequenceEqual(magicBytes) ||
            envelope[magicBytes.Length] != 0)
        {
            throw new InvalidOperationException("ポータブルバックアップの形式が正しくありません。");
        }

        int offset = magicBytes.Length + 1;
        byte[] salt = envelope.AsSpan(offset, SaltSize).ToArray(); offset += SaltSize;
        byte[] nonce = envelope.AsSpan(offset, NonceSize).ToArray(); offset += NonceSize;
        byte[] tag = envelope.AsSpan(offset, TagSize).ToArray(); offset += TagSize;
        byte[] cipher = envelope.AsSpan(offset).ToArray();
        byte[] plain = new byte[cipher.Length];
        byte[] key = DerivePortableKey(password, salt);
        try
        {
            using AesGcm aes = new(key, TagSize);
            aes.Decrypt(nonce, cipher, tag, plain, magicBytes);
            return plain;
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException("復元パスワードが違うか、バックアップファイルが破損しています。", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Prefixing KeySeedTag means the same password gives different keys under different seed tags,
    /// so a portable restore needs the same tag as the backup.
    /// </summary>
    private byte[] DerivePortableKey(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(_format.KeySeedTag + "|" + password),
            salt, PortableIterations, HashAlgorithmName.SHA256, KeySize);

    private static byte[] CreateDataArchive(string root, CancellationToken cancellationToken)
    {
        using MemoryStream stream = new();
        // leaveOpen is true so the stream survives the ZipArchive's disposal, which writes the
        // central directory; ToArray must come after that.
        using (ZipArchive zip = new(stream, ZipArchiveMode.Create, true))
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Separators become '/' so entry names follow zip convention and the prefix tests in
            // ShouldExclude match on any platform.
            string relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            if (ShouldExclude(relative)) continue;
            ZipArchiveEntry entry = zip.CreateEntry(relative, CompressionLevel.Optimal);
            using FileStream source = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using Stream target = entry.Open();
            source.CopyTo(target);
        }
        return stream.ToArray();
    }

    private static void ExtractArchiveSafely(byte[] archive, string staging)
    {
        using MemoryStream stream = new(archive);
        using ZipArchive zip = new(stream, ZipArchiveMode.Read);
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            // Entries with an empty Name are folder entries; folders are instead created from file
            // paths below.
            if (string.IsNullOrEmpty(entry.Name)) continue;
            // GetFullPath resolves any ".." in the entry name, so EnsureInside sees the real
            // destination.
            string destination = Path.GetFullPath(Path.Combine(staging, entry.FullName));
            EnsureInside(staging, destination);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, true);
        }
    }

    private static bool ShouldExclude(string relative)
    {
        // Examples: "logs/a.txt" and "data/x.log" are skipped, "sub/license.txt" is skipped at any
        // depth, and "sub/models/m.bin" is kept because only a top-level models folder is
        // excluded.
        string normalized = relative.Replace('\\', '/');
        string name = Path.GetFileName(normalized);
        return normalized.StartsWith("models/", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("logs/", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("license", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".log", StringComparison.OrdinalIgnoreCase);
    }

    private static void EnsureInside(string root, string candidate)
    {
        // Adding a trailing separator stops a sibling such as "C:\tmp\ab\x" from passing as inside
        // root "C:\tmp\a".
        string safeRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("バックアップ内に不正なパスが含まれています。");
        }
    }

    private static void ValidateRecoveryPassword(string recoveryPassword)
    {
        // Length counts UTF-16 characters; an all-whitespace password fails even when it is eight
        // characters or longer.
        if (string.IsNullOrWhiteSpace(recoveryPassword) || recoveryPassword.Length < 8)
        {
            throw new ArgumentException("復元パスワードは8文字以上で入力してください。", nameof(recoveryPassword));
        }
    }
}
