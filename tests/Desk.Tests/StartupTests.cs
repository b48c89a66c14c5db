/*
 * Exercises startup pieces against a temporary folder: the demo workspace and its sample vault,
 * how the startup mode decides which features are granted, the per-area limit and path scrubbing
 * of the log, and passphrase-protected vault and file encryption. Each test writes only under its
 * own folder, and Dispose deletes that folder recursively, so tests share no files.
 */
using System.Security.Cryptography;

namespace Zentario.Desk.Tests;

public sealed class StartupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own uniquely named temp
    /// folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("desk-startup-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void TryDemoSeedsSampleFilesAndAVaultThatOpensWithTheSamplePassphrase()
    {
        var demo = DemoWorkspace.Create(english: true, _folder);
        Assert.True(File.Exists(Path.Combine(demo.Files, "Photos and reports", "Extension mismatch.jpg")));
        Assert.True(demo.IsSampleFile(Path.Combine(demo.Files, "Projects", "Aurora", "Meeting notes.txt")));
        using var vault = PasswordVault.Open(demo.Vault, DemoWorkspace.SamplePassphrase, create: false);
        Assert.Equal(4, vault.Entries.Count);
        Assert.Equal("Sample-Portal-47", vault.Reveal(vault.Entries.Single(entry => entry.Purpose == "Project portal")));
    }

    [Fact]
    public void DemoGrantsEverythingWhileAuthorizedWithoutTheNativeEngineGrantsNothing()
    {
        // Only the mode differs between the two states built here, so any difference in granted
        // features comes from the mode alone.
        DeskAccessState Access(DeskStartupMode mode) => new(mode, "", 30, false, false, false, _folder, new byte[32], new byte[32], new byte[32]);
        var demo = Access(DeskStartupMode.Demo);
        Assert.True(demo.CanWriteIndex && demo.CanSearchIndex && demo.CanWriteVault && demo.CanReadVault && demo.CanEncryptFiles && demo.CanDecryptFiles && demo.CanUseUtilityPages);
        var authorized = Access(DeskStartupMode.Authorized);
        Assert.False(authorized.CanWriteIndex || authorized.CanSearchIndex || authorized.CanWriteVault || authorized.CanReadVault || authorized.CanEncryptFiles || authorized.CanDecryptFiles || authorized.CanUseUtilityPages);
        // Full and Authorized compare equal, so they are one enum value and the denial above
        // covers both names.
        Assert.Equal(DeskStartupMode.Full, DeskStartupMode.Authorized);
        Assert.NotNull(authorized.TryActivate("PD1.any"));
    }

    [Fact]
    public void LogWritesSanitizedLinesAndStopsAnAreaAfterItsLimit()
    {
        var logs = Path.Combine(_folder, "logs");
        DeskLog.Configure(logs);
        // Twenty-five writes to one area, each carrying a drive path, push past the per-area limit
        // of twenty lines checked below.
        for (var i = 0; i < 25; i++)
            DeskLog.Write("startup-test", new IOException(@"Could not open D:\Secret\plan.txt"));
        // Lines are filtered by the area tag because the log is configured through a static call
        // and its file can hold lines from other areas.
        var lines = File.ReadAllLines(Path.Combine(logs, "zentario.log")).Where(line => line.Contains("[startup-test]")).ToArray();
        Assert.Equal(20, lines.Length);
        Assert.All(lines, line => Assert.DoesNotContain(@"D:\Secret", line));
        Assert.Contains("<path>", lines[0]);
    }

    [Fact]
    public void VaultSavesReopensAndRefusesAWrongPassphrase()
    {
        var path = Path.Combine(_folder, "vault.json");
        using (var vault = PasswordVault.Open(path, "correct horse", create: true))
            vault.Save(null, "Mail", "me@example.test", "s3cret!", "");
        using (var reopened = PasswordVault.Open(path, "correct horse", create: false))
            Assert.Equal("s3cret!", reopened.Reveal(Assert.Single(reopened.Entries)));
        Assert.ThrowsAny<CryptographicException>(() => PasswordVault.Open(path, "wrong passphrase", create: false));
    }

    [Fact]
    public void FileEncryptionRoundTripsAndRefusesAWrongPassphrase()
    {
        var original = Path.Combine(_folder, "notes.bin");
        var bytes = RandomNumberGenerator.GetBytes(3000);
        File.WriteAllBytes(original, bytes);
        // Encrypting appends a dash, the given date as yyyyMMdd and .enc to the full file name, as
        // the suffix check shows.
        var encrypted = CredentialFiles.Transform(original, "passphrase", false, new DateOnly(2026, 12, 14), CancellationToken.None);
        Assert.EndsWith("notes.bin-20261214.enc", encrypted);
        Assert.ThrowsAny<CryptographicException>(() => CredentialFiles.Transform(encrypted, "not the one", true, default, CancellationToken.None));
        // Deleting the original first means the byte comparison below reads a file that decryption
        // itself wrote back to the original path.
        File.Delete(original);
        var decrypted = CredentialFiles.Transform(encrypted, "passphrase", true, default, CancellationToken.None);
        Assert.Equal(original, decrypted);
        Assert.Equal(bytes, File.ReadAllBytes(decrypted));
    }
}
