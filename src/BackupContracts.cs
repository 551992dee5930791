/*
 * The contracts of the application's backup operations: the two services EncryptedBackupService
 * implements and the result each of their methods returns.
 */
namespace FortuneKit.Application.Operations;

/// <summary>
/// Path is the file written, or the folder restored into; Size is a length in bytes.
/// </summary>
public sealed record BackupResultDto(
    string Path,
    long Size,
    DateTimeOffset CreatedAt,
    string Message);

public interface IApplicationBackupService
{
    Task<BackupResultDto> CreateBackupAsync(
        string destinationDirectory,
        CancellationToken cancellationToken = default);

    Task<BackupResultDto> RestoreBackupAsync(
        string backupPath,
        string restoreDirectory,
        CancellationToken cancellationToken = default);
}

public interface IPortableApplicationBackupService
{
    Task<BackupResultDto> CreatePortableBackupAsync(
        string destinationDirectory,
        string recoveryPassword,
        CancellationToken cancellationToken = default);

    Task<BackupResultDto> RestorePortableBackupAsync(
        string backupPath,
        string targetDataRoot,
        string recoveryPassword,
        CancellationToken cancellationToken = default);
}
