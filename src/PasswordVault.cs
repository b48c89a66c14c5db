/*
 * Keeps a list of password entries in a JSON file, encrypted with AES-GCM under a key that PBKDF2
 * derives from a passphrase. Opening reads and validates the file, derives the key and proves it
 * by decrypting a stored check value. It then decrypts every account name into memory, while each
 * password stays encrypted until revealed. Version 1 files are authenticated and rewritten as
 * Version 2 when opened. Every save re-encrypts all accounts and replaces the file through a
 * temporary copy; the key stays in the instance until Dispose zeroes it.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zentario.Desk;

internal sealed class PasswordVault : IDisposable
{
    internal const int MinPassphraseLength = 8;
    readonly string? _writePath;
    /// <summary>
    /// _key is the derived 32-byte AES key; _salt and _check are written back unchanged on every
    /// save so later opens derive and verify the same key.
    /// </summary>
    readonly byte[] _key, _salt, _check;
    Entry[] _entries;
    public IReadOnlyList<Entry> Entries => _entries;
    private PasswordVault(string? writePath, byte[] salt, byte[] check, byte[] key, Entry[] entries) => (_writePath, _salt, _check, _key, _entries) = (writePath, salt, check, key, entries);
    public static PasswordVault Open(string path, string passphrase, bool create) => OpenCore(path, passphrase, create, readOnly: false);
    // A backup is opened read-only: the session can never write to the vault path.
    public static PasswordVault OpenBackup(string path, string passphrase)
        => OpenCore(path, passphrase, false, true);
    static Stored ReadStored(string path)
    {
        Stored? stored;
        try { stored = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(path)); }
        catch (JsonException error) { throw new InvalidDataException(DeskLanguage.Text("密码库格式无效。", "The vault format is invalid."), error); }
        // A check blob is exactly 28 bytes, the nonce plus tag around an empty plaintext.
        bool wellFormed = stored is { Version: 1 or 2 } and
            { Salt.Length: 16, Entries: not null } and { Check.Length: 28 };
        // Rejects null fields, blobs shorter than the 28-byte header, and duplicate ids, since
        // Save and Write match entries by Id. Version 1 requires a plain Account; Version 2
        // accepts a plain Account or an AccountCipher of at least 28 bytes.
        if (!wellFormed || stored!.Entries.Any(e => e is null || e.Purpose is null ||
            e.Notes is null || e.Secret is null || e.Secret.Length < 28 ||
            (stored.Version == 1 ? e.Account is null : (e.Account is null && (e.AccountCipher is null || e.AccountCipher.Length < 28)))) ||
            stored.Entries.Select(e => e.Id).Distinct().Count() != stored.Entries.Length)
            throw new InvalidDataException(DeskLanguage.Text("密码库格式无效或版本不受支持。", "The vault format is invalid or its version is not supported."));
        return stored;
    }
    static PasswordVault OpenCore(string path, string passphrase, bool create, bool readOnly)
    {
        // Counts runes, so a surrogate pair counts as one character; only enforced on create,
        // because an existing vault's passphrase is tested by decrypting the check.
        if (create && (passphrase.EnumerateRunes().Count() < MinPassphraseLength || string.IsNullOrWhiteSpace(passphrase)))
            throw new ArgumentException(DeskLanguage.Text($"主口令至少需要 {MinPassphraseLength} 个字符，不能全是空白。",
                                                          $"The master passphrase must have at least {MinPassphraseLength} characters and must not be all whitespace."));
        // A new vault gets a fresh 16-byte salt and no entries; its check is made below.
        var stored = create
            ? new Stored(2, RandomNumberGenerator.GetBytes(16), Array.Empty<byte>(), Array.Empty<StoredEntry>())
            : ReadStored(path);
        if (readOnly && stored.Version == 1) throw new InvalidDataException(DeskLanguage.Text("恢复工具只支持新版密码库（Version 2）。", "The recovery tool only supports current vault backups (Version 2)."));
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(passphrase, stored.Salt, 600_000, HashAlgorithmName.SHA256, 32);
        try
        {
            using var aes = new AesGcm(key, 16);
            // With a wrong passphrase the tag fails to authenticate and Decrypt throws, so this is
            // where a wrong passphrase is rejected; the default output span fits the empty
            // plaintext.
            if (!create) Decrypt(aes, stored.Check, default, stored.Version == 1
                ? "ZentaRio Desk password vault v1"u8 : "ZentaRio Desk password vault v2"u8);
            // A Version 2 account is decrypted under a context built from its id, purpose and
            // notes, so altering any of them in the file makes opening fail.
            var entries = stored.Entries.Select(row => new Entry(
                    row.Id, row.Purpose, row.Account ?? ReadText(aes, row.AccountCipher!,
                                                                 AccountContext(row.Id, row.Purpose, row.Notes)),
                    row.Notes, row.Secret)).ToArray();
            bool migrate = stored.Version == 1;
            if (migrate)
            {
                // Authenticate every stored secret before the first Version 2 save.
                foreach (var entry in entries)
                {
                    // Secret contexts include the account, so each Version 1 secret is checked
                    // against its plain account before the file is rewritten.
                    byte[] plaintext = new byte[entry.Secret.Length - 28];
                    try { Decrypt(aes, entry.Secret, plaintext, Context(entry)); }
                    finally { CryptographicOperations.ZeroMemory(plaintext); }
                }
            }
            byte[] check = create || migrate
                ? Encrypt(aes, [], "ZentaRio Desk password vault v2"u8) : stored.Check;
            var vault = new PasswordVault(readOnly ? null : path, stored.Salt, check, key, entries);
            // Create passes overwrite false, so File.Move throws if a file already exists at the
            // path; migration replaces the old file.
            if (create || migrate) vault.Write(entries, aes, migrate);
            return vault;
        }
        catch { CryptographicOperations.ZeroMemory(key); throw; }
    }
    public void Save(Guid? id, string purpose, string account, string password, string notes)
    {
        if (id is not null && !Entries.Any(e => e.Id == id))
            throw new InvalidDataException(DeskLanguage.Text("要编辑的记录已不存在。", "The entry being edited no longer exists."));
        var entry = new Entry(id ?? Guid.NewGuid(), purpose, account, notes, []);
        var plaintext = Encoding.UTF8.GetBytes(password);
        try
        {
            using var aes = new AesGcm(_key, 16);
            // The secret is bound to the new id, purpose, account and notes, so any edit to them
            // re-encrypts the password supplied here.
            entry = entry with { Secret = Encrypt(aes, plaintext, Context(entry)) };
            var next = id is null ? [.. Entries, entry] : Entries.Select(e => e.Id == id ? entry : e).ToArray();
            Write(next, aes, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }
    public string Reveal(Entry entry)
    {
        using var aes = new AesGcm(_key, 16);
        return ReadText(aes, entry.Secret, Context(entry));
    }
    static string ReadText(AesGcm aes, byte[] ciphertext, byte[] context)
    {
        // Ciphertext length minus the 28-byte header gives the plaintext length.
        byte[] plain = new byte[ciphertext.Length - 28];
        try { Decrypt(aes, ciphertext, plain, context); return Encoding.UTF8.GetString(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    /// <summary>
    /// A JSON array keeps field boundaries distinct: purpose "a" with account "bc" gives a
    /// different context from "ab" with "c".
    /// </summary>
    static byte[] Context(Entry entry) => JsonSerializer.SerializeToUtf8Bytes(new[]
    {
        entry.Id.ToString("D"), entry.Purpose, entry.Account, entry.Notes
    });
    static byte[] AccountContext(Guid id, string purpose, string notes) =>
        JsonSerializer.SerializeToUtf8Bytes(new[] { "ZentaRio Desk account v2", id.ToString("D"),
            purpose, notes });
    static StoredEntry ProtectAccount(AesGcm aes, Entry entry)
    {
        var plaintext = Encoding.UTF8.GetBytes(entry.Account);
        try
        {
            // Account is null here, so the JsonIgnore condition leaves it out and only the cipher
            // is stored.
            return new StoredEntry(entry.Id, entry.Purpose, entry.Notes, entry.Secret, null,
                Encrypt(aes, plaintext, AccountContext(entry.Id, entry.Purpose, entry.Notes)));
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }
    // Both secret kinds share a 12-byte nonce, 16-byte tag, then ciphertext.
    static byte[] Encrypt(AesGcm aes, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> context)
    {
        // Layout: bytes 0 to 11 nonce, 12 to 27 tag, 28 onward ciphertext as long as the
        // plaintext.
        var secret = new byte[28 + plaintext.Length];
        RandomNumberGenerator.Fill(secret.AsSpan(0, 12));
        aes.Encrypt(secret.AsSpan(0, 12), plaintext, secret.AsSpan(28), secret.AsSpan(12, 16), context);
        return secret;
    }
    static void Decrypt(AesGcm aes, ReadOnlySpan<byte> secret, Span<byte> plaintext, ReadOnlySpan<byte> context) =>
        aes.Decrypt(secret[..12], secret[28..], secret.Slice(12, 16), plaintext, context);
    void Write(Entry[] entries, AesGcm aes, bool overwrite)
    {
        string path = _writePath ?? throw new InvalidOperationException(DeskLanguage.Text("恢复会话只读，不能保存。", "The recovery session is read-only."));
        var stored = new Stored(2, _salt, _check,
            entries.Select(e => ProtectAccount(aes, e)).ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // CreateNew on a random name never opens an existing file; the flush to disk before Move
        // means the vault path holds either the old file or the complete new one.
        string temp = path + $".{Guid.NewGuid():N}.tmp";
        var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write);
        try
        {
            using (file)
            {
                JsonSerializer.Serialize(file, stored);
                file.Flush(true);
            }
            File.Move(temp, path, overwrite);
            // The in-memory list changes only after the move succeeds, so a failed write leaves it
            // matching the file.
            _entries = entries;
        }
        catch { File.Delete(temp); throw; }
    }
    public void Dispose() => CryptographicOperations.ZeroMemory(_key);
    internal sealed record Entry(Guid Id, string Purpose, string Account, string Notes, byte[] Secret)
    {
        public string MaskedAccount
        {
            get
            {
                // Works on text elements so combining marks stay whole: "alice@x" has 7, cells[2]
                // is 2 and cells[^2] is 5, giving "al****@x"; four or fewer elements, such as
                // "abcd", give all stars.
                int[] cells = StringInfo.ParseCombiningCharacters(Account);
                return cells.Length > 4
                    ? Account[..cells[2]] + "****" + Account[cells[^2]..] : new('*', cells.Length);
            }
        }
    }
    sealed record Stored(int Version, byte[] Salt, byte[] Check, StoredEntry[] Entries);
    sealed record StoredEntry(Guid Id, string Purpose, string Notes, byte[] Secret, string? Account, byte[]? AccountCipher)
    {
        /// <summary>
        /// Omitted when null, so files written by Write carry only AccountCipher.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Account { get; init; } = Account;
    }
}
