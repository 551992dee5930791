/*
 * A short caller of EncryptedBackupService: each command runs one of its four jobs through the
 * application's interfaces and prints the result, or the library's exception and a non-zero exit.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Security;

// Fixed on every run, so that a backup made by one run restores in the next.
BackupFormatOptions format = new("FKBK", "example-seed-v1", "example");

try
{
    // The restore commands pass no database file: a restore never reads or writes it.
    BackupResultDto? result = args switch
    {
        ["backup", var databaseFile, var destinationFolder] =>
            await Machine(databaseFile).CreateBackupAsync(destinationFolder),
        ["restore", var backupFile, var restoreFolder] =>
            await Machine("").RestoreBackupAsync(backupFile, restoreFolder),
        ["portable-backup", var dataFolder, var destinationFolder, var recoveryPassword] =>
            await Portable(dataFolder).CreatePortableBackupAsync(destinationFolder, recoveryPassword),
        ["portable-restore", var backupFile, var targetFolder, var recoveryPassword] =>
            await Portable(null).RestorePortableBackupAsync(backupFile, targetFolder, recoveryPassword),
        _ => null,
    };
    if (result is null)
    {
        Console.Error.WriteLine("""
            Usage:
              backup <databaseFile> <destinationFolder>
              restore <backupFile> <restoreFolder>
              portable-backup <dataFolder> <destinationFolder> <recoveryPassword>
              portable-restore <backupFile> <targetFolder> <recoveryPassword>
            """);
        return 2;
    }

    Console.WriteLine($"Path: {result.Path}");
    Console.WriteLine($"Size: {result.Size}");
    Console.WriteLine($"Time: {result.CreatedAt:O}");
    Console.WriteLine($"Message: {result.Message}");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine($"{ex.GetType().FullName}: {ex.Message}");
    return 1;
}

IApplicationBackupService Machine(string databaseFile) => new EncryptedBackupService(databaseFile, format);

IPortableApplicationBackupService Portable(string? dataFolder) => new EncryptedBackupService("", format, dataFolder);
