/*
 * Tests of EncryptedBackupService through both of its interfaces, run in a fresh temporary root
 * with XDG_DATA_HOME pointed at a profile folder inside it, which Dispose deletes. The helpers
 * build paths under the root, write text files, and read a folder back as a map from relative path
 * to contents, so whole trees can be compared. The machine-bound tests check round trips, a
 * header-only envelope for a missing database, and rejection of bad folders, short or foreign
 * files, tampered bytes, another seed tag and another profile. The portable tests check excluded
 * files, weak passwords, wrong passwords, rollback after a partial restore, and an archive entry
 * that climbs out of the target, built by hand in PortableEnvelope.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using FortuneKit.Application.Operations;

namespace FortuneKit.Security.Tests;

public sealed class EncryptedBackupServiceTests : IDisposable
{
    /// <summary>
    /// It has to pass the password check that rejects blank passwords and the 7-character
    /// "1234567".
    /// </summary>
    private const string Password = "correct horse";
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("backup-tests-").FullName;

    // The profile secret lives under XDG_DATA_HOME on Unix, so each test gets its own profile.
    public EncryptedBackupServiceTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", In("profile"));

    /// <summary>
    /// The delete is recursive, so the profile folder and every output go with the root.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// With no parts this returns the root itself.
    /// </summary>
    private string In(params string[] parts) => Path.Combine([_root, .. parts]);

    /// <summary>
    /// Every service uses the same database file and the magic "TEST". seedTag lets a test restore
    /// under another seed tag, and dataRoot stays null for tests that only restore.
    /// </summary>
    private EncryptedBackupService Service(string? dataRoot = null, string seedTag = "seed") =>
        new(In("live.db"), new BackupFormatOptions("TEST", seedTag, "test"), dataRoot);

    /// <summary>
    /// Parent folders are created first, so nested names such as "data/sub/deeper/notes.txt" can be
    /// written directly.
    /// </summary>
    private string Write(string relative, string content)
    {
        string path = In(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Separators are normalised to '/', so keys match on every OS and two trees compare as equal
    /// dictionaries.
    /// </summary>
    private static Dictionary<string, string> Files(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(folder, f).Replace('\\', '/'), File.ReadAllText);

    private async Task<string> PortableBackup(string dataRoot) =>
        (await Service(dataRoot).CreatePortableBackupAsync(In("out"), Password)).Path;

    [Fact]
    public async Task MachineBoundBackup_RestoresDatabaseBytesToNewFile()
    {
        // 3000 random bytes give a non-trivial ciphertext that is unlikely to match by chance.
        byte[] database = RandomNumberGenerator.GetBytes(3000);
        await File.WriteAllBytesAsync(In("live.db"), database);
        IApplicationBackupService service = Service();

        BackupResultDto backup = await service.CreateBackupAsync(In("out"));
        BackupResultDto restore = await service.RestoreBackupAsync(backup.Path, In("restore"));

        Assert.StartsWith("restored-test-", Path.GetFileName(restore.Path));
        Assert.Equal(database, await File.ReadAllBytesAsync(restore.Path));
        // The restore goes to a new file, and the live database is left unchanged.
        Assert.Equal(database, await File.ReadAllBytesAsync(In("live.db")));

        // Same user, machine and seed tag, but another profile secret: the names alone open nothing.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", In("other-profile"));
        // The same service object fails after the profile changes, so the key is not fixed when
        // the service is built.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => service.RestoreBackupAsync(backup.Path, In("elsewhere")));
    }

    [Fact]
    public async Task PortableBackup_RestoresDataFolderIntoAnotherFolder()
    {
        Write("data/app.db", "database");
        Write("data/sub/deeper/notes.txt", "notes");
        IPortableApplicationBackupService service = Service(In("data"));

        BackupResultDto backup = await service.CreatePortableBackupAsync(In("out"), Password);
        await service.RestorePortableBackupAsync(backup.Path, In("target"), Password);

        Assert.Equal(Files(In("data")), Files(In("target")));
    }

    [Fact]
    public async Task MissingDatabase_GivesHeaderOnlyEnvelopeThatRestoresToEmptyFile()
    {
        BackupResultDto backup = await Service().CreateBackupAsync(In("out"));
        BackupResultDto restore = await Service().RestoreBackupAsync(backup.Path, In("restore"));

        // 49 bytes are the 4-byte "TEST" magic, one byte, 16 and 12 bytes before the tag at offset
        // 33, and the 16-byte tag, leaving zero ciphertext bytes.
        Assert.Equal(4 + 1 + 16 + 12 + 16, backup.Size);
        Assert.Empty(await File.ReadAllBytesAsync(restore.Path));
    }

    [Fact]
    public async Task MachineBound_RejectsBlankFoldersAndMissingBackup()
    {
        // The backup file exists, so the blank restore folder, not a missing file, causes the
        // second exception.
        string existing = Write("any.backup", "x");
        await Assert.ThrowsAsync<ArgumentException>(() => Service().CreateBackupAsync(" "));
        await Assert.ThrowsAsync<ArgumentException>(() => Service().RestoreBackupAsync(existing, ""));
        await Assert.ThrowsAsync<FileNotFoundException>(() => Service().RestoreBackupAsync(In("none.backup"), In("restore")));
    }

    [Theory]
    [InlineData("TEST")]
    [InlineData("XXXX_with_enough_bytes_to_pass_the_length_check_of_the_header")]
    [InlineData("TEST_with_enough_bytes_to_pass_the_length_check_of_the_header")]
    public async Task MachineBound_RejectsShortOrForeignFiles(string content)
    {
        string file = Write("bad.backup", content);

        // All three cases fail as a format error, not a cryptographic one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service().RestoreBackupAsync(file, In("restore")));
        // Enumerating a missing folder throws, so this also requires the restore folder to exist
        // after the failure.
        Assert.Empty(Directory.EnumerateFiles(In("restore")));
    }

    // flipAt: 33 is the first tag byte after the 4-byte magic, -1 the last ciphertext byte, 0 none.
    [Theory]
    [InlineData(33, "seed")]
    [InlineData(-1, "seed")]
    [InlineData(0, "other")]
    public async Task MachineBound_TamperedOrOtherSeedTagEnvelope_ThrowsAndWritesNothing(int flipAt, string restoreSeedTag)
    {
        Write("live.db", "database contents");
        string path = (await Service().CreateBackupAsync(In("out"))).Path;
        byte[] envelope = await File.ReadAllBytesAsync(path);
        // XOR with 1 flips only the lowest bit. The changed envelope is then written back over the
        // original file.
        if (flipAt != 0) envelope[flipAt < 0 ? envelope.Length - 1 : flipAt] ^= 1;
        await File.WriteAllBytesAsync(path, envelope);

        // ThrowsAnyAsync also accepts derived exceptions such as a tag mismatch.
        await Assert.ThrowsAnyAsync<CryptographicException>(
            () => Service(seedTag: restoreSeedTag).RestoreBackupAsync(path, In("restore")));
        Assert.Empty(Directory.EnumerateFiles(In("restore")));
    }

    [Fact]
    public async Task Portable_LeavesOutExcludedFiles()
    {
        foreach (string name in new[] { "logs/a.txt", "models/m.bin", "license.dat", "sub/LICENSE.md", "sub/a.tmp", "sub/deep/b.log", "keep.txt", "sub/models/m.bin" })
        {
            Write("data/" + name, name);
        }

        await Service().RestorePortableBackupAsync(await PortableBackup(In("data")), In("target"), Password);

        // Only these two survive. Top-level logs and models folders are dropped, but a nested
        // models folder is kept. Both license files are dropped whatever their case or extension,
        // and so are .tmp and .log files at any depth.
        Assert.Equal(["keep.txt", "sub/models/m.bin"], Files(In("target")).Keys.Order());
    }

    [Theory]
    [InlineData("")]
    [InlineData("         ")]
    [InlineData("1234567")]
    public async Task Portable_RejectsWeakPasswords(string password)
    {
        Write("data/a.txt", "a");
        string backup = Write("any.backup", "x");

        await Assert.ThrowsAsync<ArgumentException>(() => Service(In("data")).CreatePortableBackupAsync(In("out"), password));
        // The "x" file is not an envelope, so the password check must run before the file is read.
        await Assert.ThrowsAsync<ArgumentException>(() => Service().RestorePortableBackupAsync(backup, In("target"), password));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("missing")]
    public async Task Portable_MissingDataFolder_Throws(string? dataRoot)
    {
        await Assert.ThrowsAsync<DirectoryNotFoundException>(
            () => Service(dataRoot is null ? null : In(dataRoot)).CreatePortableBackupAsync(In("out"), Password));
    }

    [Fact]
    public async Task Portable_WrongPassword_ThrowsAndLeavesTargetAsItWas()
    {
        Write("data/a.txt", "new");
        Write("target/a.txt", "old");
        string backup = await PortableBackup(In("data"));

        // A wrong password is reported as InvalidOperationException, and the target keeps its old
        // a.txt.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => Service().RestorePortableBackupAsync(backup, In("target"), "wrong password"));
        Assert.Equal(new Dictionary<string, string> { ["a.txt"] = "old" }, Files(In("target")));
    }

    [Fact]
    public async Task EachRestore_RefusesTheOtherKindOfEnvelope()
    {
        Write("data/a.txt", "a");
        string portable = await PortableBackup(In("data"));
        string machineBound = (await Service().CreateBackupAsync(In("machine"))).Path;

        // The portable magic differs from "TEST", and each restore refuses the other kind as a
        // format error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service().RestoreBackupAsync(portable, In("restore")));
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => Service().RestorePortableBackupAsync(machineBound, In("target"), Password));
    }

    [Fact]
    public async Task Portable_FailurePartWay_PutsBackOverwrittenFilesAndRethrows()
    {
        // Top-level files are copied before subfolders, so a.txt is overwritten before sub/b.txt
        // fails on the file named sub.
        Write("data/a.txt", "new");
        Write("data/sub/b.txt", "b");
        Write("target/a.txt", "old");
        // A file named sub blocks creating the folder sub/b.txt needs, so the restore fails after
        // a.txt is overwritten.
        Write("target/sub", "a file where the archive needs a folder");
        string backup = await PortableBackup(In("data"));

        await Assert.ThrowsAnyAsync<IOException>(() => Service().RestorePortableBackupAsync(backup, In("target"), Password));
        // The old contents of a.txt are back after the failure.
        Assert.Equal("old", File.ReadAllText(In("target/a.txt")));
    }

    [Fact]
    public async Task Portable_EntryClimbingOutOfTarget_IsRefused()
    {
        string escaped = $"escaped-{Guid.NewGuid():N}.txt";
        string backup = In("hostile.backup");
        await File.WriteAllBytesAsync(backup, PortableEnvelope("../" + escaped));

        // An InvalidDataException, rather than a decryption error, means this envelope decrypts
        // and only its entry name is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Service().RestorePortableBackupAsync(backup, In("target"), Password));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), escaped)));
        // The target must exist and be empty, so nothing from the archive was extracted.
        Assert.Empty(Directory.EnumerateFileSystemEntries(In("target")));
    }

    /// <summary>
    /// Builds a portable envelope (magic, zero byte, salt, nonce, tag, ciphertext) around a zip
    /// holding one entry, for archives the library itself would never write.
    /// </summary>
    private static byte[] PortableEnvelope(string entryName)
    {
        using MemoryStream zipStream = new();
        // leaveOpen keeps zipStream usable after the archive is disposed. Disposing writes the
        // zip's central directory, so ToArray has to come after this block.
        using (ZipArchive zip = new(zipStream, ZipArchiveMode.Create, true))
        using (StreamWriter writer = new(zip.CreateEntry(entryName).Open()))
        {
            writer.Write("outside");
        }

        // "TEST_PORTABLE_V2" is 16 bytes. It is also passed to Encrypt as associated data, so the
        // magic is authenticated along with the ciphertext.
        byte[] magic = Encoding.ASCII.GetBytes("TEST_PORTABLE_V2");
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        // The password is prefixed with the "seed" tag and "|". PBKDF2 with SHA-256 and 300,000
        // iterations gives a 32-byte key for AES-256-GCM.
        byte[] key = Rfc2898DeriveBytes.Pbkdf2("seed|" + Password, salt, 300_000, HashAlgorithmName.SHA256, 32);
        byte[] plain = zipStream.ToArray();
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[16];
        // The tag size of 16 matches the 16-byte tag buffer.
        using (AesGcm aes = new(key, 16))
        {
            aes.Encrypt(nonce, plain, cipher, tag, magic);
        }

        // Offsets are: magic 0 to 15, the zero byte at 16, salt 17 to 32, nonce 33 to 44, tag 45
        // to 60, and ciphertext from 61.
        return [.. magic, 0, .. salt, .. nonce, .. tag, .. cipher];
    }
}
