/*
 * Checks that an index or a vault can be moved from its default place inside a profile folder, and
 * that a refused or failed move leaves the old location fully in use. An index is made of several
 * SQLite databases (main, body, video), which are moved with IndexLocation.MoveTo and reopened
 * with requireExisting to prove that their contents came along. Vault moves go through
 * VaultLocation, and the recorded path is read back with Load. Refusal tests check both the
 * exception and that neither source nor destination changed.
 */
using Microsoft.Data.Sqlite;

namespace Zentario.Desk.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("desk-storage-").FullName;
    private string Profile => Path.Combine(_root, "profile");

    public void Dispose()
    {
        // Pooled SQLite connections keep database files open, which would make the recursive
        // delete fail on Windows, so the pools are cleared first.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    // An index at the default place with a content root recorded in its body database.
    private IndexLocation BuiltIndex()
    {
        var location = IndexLocation.Default(Profile);
        var files = new FileIndex(location.Folder);
        // Released before disposal so that no pooled handle still holds the new database when a
        // test later moves its folder.
        files.ReleasePooledConnections();
        files.Dispose();
        new BodyIndex(Path.Combine(location.Folder, "body")).AddRoots([_root]);
        return location;
    }

    [Fact]
    public void IndexMovesWithEveryDatabaseAndLeavesNothingBehind()
    {
        var location = BuiltIndex();
        new VideoIndex(Path.Combine(location.Folder, "video")).AddRoots([_root]);
        var target = Path.Combine(_root, "moved");

        Assert.Empty(location.MoveTo(Profile, target));

        Assert.Equal(target, IndexLocation.Load(Profile).Folder);
        Assert.False(Directory.Exists(location.Folder));
        // No roots were ever added to the main index, so an empty list shows that it opened the
        // moved database, while the body and video roots below show that their contents moved too.
        Assert.Empty(new FileIndex(target, requireExisting: true).Roots());
        Assert.Equal([_root], new BodyIndex(Path.Combine(target, "body"), requireExisting: true).Roots);
        Assert.Equal([_root], new VideoIndex(Path.Combine(target, "video"), requireExisting: true).Roots);
        Assert.Empty(Directory.GetFiles(target, "*.tmp*", SearchOption.AllDirectories));
    }

    [Fact]
    public void IndexMoveRefusalsKeepTheOldLocation()
    {
        var location = BuiltIndex();
        // A destination holding any member of an index, a file in place of the folder, a folder
        // link, and a failure at the switch itself all leave the old index in use.
        var occupied = Path.Combine(_root, "occupied");
        Directory.CreateDirectory(Path.Combine(occupied, "body"));
        // Even an empty write-ahead log file counts as an index member, so its presence alone is
        // enough to refuse the destination.
        File.WriteAllText(Path.Combine(occupied, "body", "body.db-wal"), "");
        var file = Path.Combine(_root, "file");
        File.WriteAllText(file, "");
        var link = Path.Combine(_root, "link");
        Directory.CreateSymbolicLink(link, Directory.CreateDirectory(Path.Combine(_root, "real")).FullName);
        foreach (var target in new[] { occupied, file, link })
        {
            Assert.Throws<IOException>(() => location.MoveTo(Profile, target));
        }

        // The refusals happen before anything is copied: no main database appears in the occupied
        // folder, and the linked folder's real target stays empty.
        Assert.False(File.Exists(Path.Combine(occupied, "index.db")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_root, "real")));

        // The settings name taken by a folder makes the final rename fail after the databases
        // were staged and renamed into place.
        var failing = Path.Combine(_root, "failing");
        // A directory under the settings file name cannot be replaced by a file, which forces the
        // last step to fail.
        Directory.CreateDirectory(Path.Combine(Profile, "index-location.json"));
        Assert.ThrowsAny<IOException>(() => location.MoveTo(Profile, failing));
        // The staged databases are removed again, so the failed destination keeps no files, the
        // profile keeps no temporary settings file, and the old databases stay in place.
        Assert.Empty(Directory.GetFiles(failing, "*", SearchOption.AllDirectories));
        Assert.Empty(Directory.GetFiles(Profile, "*.tmp", SearchOption.TopDirectoryOnly));
        Assert.True(File.Exists(Path.Combine(location.Folder, "index.db")));
        Assert.True(File.Exists(Path.Combine(location.Folder, "body", "body.db")));
    }

    [Fact]
    public void VaultMovesToAChosenFolderAndStaysPrivate()
    {
        var location = VaultLocation.Load(Profile);
        Assert.False(location.IsCustom);
        using (var vault = PasswordVault.Open(location.FilePath, "correct horse battery", true))
        {
            vault.Save(null, "mail", "me", "secret", "");
        }

        var chosen = Path.Combine(_root, "usb");
        Directory.CreateDirectory(chosen);
        var file = VaultLocation.SelectedVaultPath(chosen);
        // The chosen folder gets a fixed subfolder and file name: a folder named usb yields
        // usb/ZentaRio Desk Vault/vault.json.
        Assert.Equal(Path.Combine(chosen, "ZentaRio Desk Vault", "vault.json"), file);

        Assert.Empty(location.MoveTo(Profile, file));

        var moved = VaultLocation.Load(Profile);
        Assert.True(moved.IsCustom);
        Assert.Equal(file, moved.FilePath);
        // The default passwords folder is gone after the move, so the vault exists only at the
        // chosen place.
        Assert.False(Directory.Exists(Path.Combine(Profile, "passwords")));
        using (var vault = PasswordVault.Open(file, "correct horse battery", false))
        {
            Assert.Equal("secret", vault.Reveal(Assert.Single(vault.Entries)));
        }

        Assert.True(VaultLocation.IsPrivatePath(Path.Combine(chosen, "ZentaRio Desk Vault", "notes.txt")));
        // A sibling whose name only starts with the vault folder's name is not private, so the
        // check compares whole path segments rather than a string prefix.
        Assert.False(VaultLocation.IsPrivatePath(Path.Combine(chosen, "ZentaRio Desk Vault 2")));
        Assert.False(VaultLocation.IsPrivatePath(Path.Combine(chosen, "other.txt")));

        // The drive holding a custom vault is gone: it must not be mistaken for a new vault.
        File.Delete(file);
        Assert.Throws<FileNotFoundException>(() => VaultLocation.RequireVault(file));
    }

    [Fact]
    public void VaultMoveNeverOverwritesAnotherVault()
    {
        var location = VaultLocation.Load(Profile);
        PasswordVault.Open(location.FilePath, "first passphrase", true).Dispose();
        var other = Path.Combine(_root, "other", "vault.json");
        PasswordVault.Open(other, "second passphrase", true).Dispose();
        var before = File.ReadAllBytes(other);

        var selected = VaultLocation.SelectedVaultPath(Path.GetDirectoryName(other)!);
        // A folder that already holds vault.json is returned as that file directly, without the
        // subfolder, which sets up the clash below.
        Assert.Equal(other, selected);
        Assert.Throws<IOException>(() => location.MoveTo(Profile, selected));

        // The refused move leaves the other vault unchanged byte for byte, keeps the recorded
        // location, and the first vault still opens with its own passphrase.
        Assert.Equal(before, File.ReadAllBytes(other));
        Assert.Equal(location.FilePath, VaultLocation.Load(Profile).FilePath);
        PasswordVault.Open(location.FilePath, "first passphrase", false).Dispose();

        // A relative path recorded in the location file is rejected on load rather than resolved
        // against any folder.
        File.WriteAllText(Path.Combine(Profile, "vault-location.txt"), "relative/vault.json");
        Assert.Throws<InvalidDataException>(() => VaultLocation.Load(Profile));
    }
}
