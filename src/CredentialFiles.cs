/*
 * Encrypts a file into a chunked AES-GCM container, or decrypts such a container back under the
 * original name stored inside it. Output is written to a temporary file in the same directory,
 * then moved into place. Transform gets a header from MakeHeader or ReadHeader and derives the key
 * from the passphrase and the header's salt. Crypt then processes the name metadata as segment 0
 * and the content as segments 1 onward. The 40-byte header is associated data for every segment,
 * so changing any header byte makes decryption fail. Publish chooses the final, non-colliding
 * name.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Zentario.Desk;

internal static class CredentialFiles
{
 static readonly UTF8Encoding Utf8 = new(false, true);
 /// <summary>
 /// Header layout: 8-byte magic, 16-byte salt (bytes 8–23), 8-byte nonce prefix (24–31) and 8-byte
 /// big-endian plaintext length (32–39).
 /// </summary>
 const int ChunkSize = 1024 * 1024, MaxSize = 1024 * 1024 * 1024, HeaderSize = 40, TagSize = 16, MaxMetadata = 4096;
 public static void ValidatePassphrase(string passphrase)
 {
  // EnumerateRunes counts Unicode scalar values, so a character stored as a surrogate pair counts
  // once toward the six-character minimum.
  if (passphrase.EnumerateRunes().Count() < 6 || Utf8.GetByteCount(passphrase) > 1024 || string.IsNullOrWhiteSpace(passphrase)) throw new ArgumentException(DeskLanguage.Text("口令至少 6 个字符，最多 1024 个 UTF-8 字节，且不能全部为空白。", "The passphrase must have at least 6 characters and at most 1,024 UTF-8 bytes, and must not be all whitespace."));
 }
 public static string Transform(string path, string passphrase, bool decrypt, DateOnly batchDate, CancellationToken token)
 {
  if (!decrypt && Path.GetExtension(path).Equals(".enc", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(DeskLanguage.Text(".enc 文件不能二次加密，请使用「解密」。", ".enc files cannot be encrypted again. Select Decrypt instead."));
  ValidatePassphrase(passphrase);
  token.ThrowIfCancellationRequested();
  using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
  (byte[] header, int length, byte[] metadata) = decrypt ? ReadHeader(source) : MakeHeader(source.Length, Path.GetFileName(path));
  // The salt is header bytes 8–23, and the 32-byte output gives an AES-256 key. MakeCipher zeroes
  // this array after use.
  byte[] key = Rfc2898DeriveBytes.Pbkdf2(passphrase.AsSpan(), header.AsSpan(8, TagSize), 600000, HashAlgorithmName.SHA256, 32);
  var aes = MakeCipher(key);
  try
  {
   token.ThrowIfCancellationRequested();
   // Encrypted output is named after the source plus the batch date, e.g. "report.pdf" becomes
   // "report.pdf-yyyyMMdd.enc" with the date filled in.
   string name = decrypt ? ReadName(aes, header, metadata) : Path.GetFileName(path) + "-" + batchDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".enc";
   // Keeping the temporary file in the target directory lets Publish finish with a move inside
   // that directory.
   string directory = Path.GetDirectoryName(Path.GetFullPath(path))!, temporary = Path.Combine(directory, $".zentario-{Guid.NewGuid():N}.tmp");
   var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.SequentialScan);
   try
   {
    using (target)
    {
     if (!decrypt)
     {
      Span<byte> metadataSize = stackalloc byte[4];
      // The stored metadata size includes the tag, which matches the bounds ReadHeader checks on
      // decryption.
      BinaryPrimitives.WriteInt32BigEndian(metadataSize, metadata.Length + TagSize);
      target.Write(header); target.Write(metadataSize);
      byte[] ct = new byte[metadata.Length + TagSize];
      Crypt(aes, header, 0, metadata, ct, false); target.Write(ct);
     }
     // Buffers are sized to the smaller of the content length and one chunk. An empty file gives
     // zero-length buffers and skips the loop, so the output holds only the header, the size field
     // and the metadata segment.
     byte[] clear = new byte[Math.Min(length, ChunkSize)]; byte[] cipher = new byte[clear.Length + TagSize];
     try
     {
      int completed = 0, index = 1;
      while (completed < length)
      {
       token.ThrowIfCancellationRequested();
       // A 2.5 MiB file is processed as 1 MiB, 1 MiB and 0.5 MiB chunks with indices 1, 2 and 3.
       // Each encrypted chunk is followed by its 16-byte tag.
       int count = Math.Min(ChunkSize, length - completed);
       Span<byte> clearSpan = clear.AsSpan(0, count), cipherSpan = cipher.AsSpan(0, count + TagSize);
       if (decrypt) source.ReadExactly(cipherSpan); else source.ReadExactly(clearSpan);
       // Indices start at 1 because segment 0 is the metadata. Moving a chunk to another position
       // changes its nonce, so its tag no longer verifies.
       Crypt(aes, header, index, clearSpan, cipherSpan, decrypt);
       if (decrypt) target.Write(clearSpan); else target.Write(cipherSpan);
       completed += count; index++;
      }
     }
     finally { CryptographicOperations.ZeroMemory(clear); }
     // Flush(true) pushes the data to disk before the file is renamed into place.
     target.Flush(true);
    }
    token.ThrowIfCancellationRequested();
    return Publish(temporary, directory, name);
   }
   catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or OperationCanceledException)
   {
    try { File.Delete(temporary); }
    catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException) { throw new IOException(DeskLanguage.Text($"操作失败，未完成的输出也无法清除：{temporary}。{error.Message}；{cleanupError.Message}", $"Processing failed and the partial output could not be removed: {temporary}. {error.Message}; {cleanupError.Message}"), error); }
    // The original exception is rethrown once the partial output is deleted.
    throw;
   }
   finally { if (!decrypt) CryptographicOperations.ZeroMemory(metadata); }
  }
  finally { aes.Dispose(); }
 }
 static (byte[] Header, int Length, byte[] Metadata) MakeHeader(long size, string name)
 {
  // The 1 GiB cap keeps the later cast of the size to int within range.
  if (size > MaxSize) throw new InvalidDataException(DeskLanguage.Text("单个文件不能超过 1 GiB。", "A file cannot exceed 1 GiB."));
  ValidateName(name);
  byte[] header = new byte[HeaderSize]; "PAPFILE1"u8.CopyTo(header);
  RandomNumberGenerator.Fill(header.AsSpan(8, 24));
  BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(32), (ulong)size);
  return (header, (int)size, JsonSerializer.SerializeToUtf8Bytes(new { name }));
 }
 static (byte[] Header, int Length, byte[] Metadata) ReadHeader(FileStream source)
 {
  // The smallest acceptable input is 60 bytes: header (40) + metadata size (4) + one tag (16).
  if (source.Length < HeaderSize + TagSize + 4) throw new InvalidDataException(DeskLanguage.Text("加密文件不完整。", "The encrypted file is incomplete."));
  Span<byte> raw = stackalloc byte[HeaderSize + 4]; source.ReadExactly(raw);
  if (!raw[..8].SequenceEqual("PAPFILE1"u8)) throw new InvalidDataException(DeskLanguage.Text("不是文件加密支持的 .enc 文件。", "This .enc format is not supported."));
  ulong size = BinaryPrimitives.ReadUInt64BigEndian(raw[32..]);
  int metadataSize = BinaryPrimitives.ReadInt32BigEndian(raw[HeaderSize..]);
  if (size > MaxSize || metadataSize <= TagSize || metadataSize > MaxMetadata + TagSize) throw new InvalidDataException(DeskLanguage.Text("加密文件的大小信息无效或超出上限。", "The encrypted file's size information is invalid or exceeds the limit."));
  int length = (int)size;
  // The expected length for 2.5 MiB of content with a 60-byte metadata segment is 40 + 4 + 60 +
  // 2621440 + 3 × 16.
  if (source.Length != HeaderSize + 4L + metadataSize + length + ((length + ChunkSize - 1) / ChunkSize) * TagSize)
   throw new InvalidDataException(DeskLanguage.Text("加密文件长度不符，可能被截断或修改。", "The encrypted file has an unexpected length and may be truncated or modified."));
  byte[] metadata = new byte[metadataSize]; source.ReadExactly(metadata);
  return (raw[..HeaderSize].ToArray(), length, metadata);
 }
 static string ReadName(AesGcm aes, byte[] header, byte[] metadata)
 {
  byte[] clear = new byte[metadata.Length - TagSize];
  // The decrypted metadata must be a JSON object with exactly one property, "name", holding a
  // string. A tag mismatch, such as from a wrong passphrase, raises CryptographicException, which
  // this catch does not handle.
  try { Crypt(aes, header, 0, clear, metadata, true); using JsonDocument document = JsonDocument.Parse(Utf8.GetString(clear)); if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.EnumerateObject().Count() == 1 && document.RootElement.TryGetProperty("name", out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { } name) { ValidateName(name); return name; } }
  catch (Exception error) when (error is JsonException or DecoderFallbackException) { throw new InvalidDataException(DeskLanguage.Text("加密文件中的原文件名无效。", "The encrypted file contains an invalid original name."), error); }
  finally { CryptographicOperations.ZeroMemory(clear); }
  // This is reached when the JSON parses but does not have that shape.
  throw new InvalidDataException(DeskLanguage.Text("加密文件中的原文件名无效。", "The encrypted file contains an invalid original name."));
 }
 static void ValidateName(string name)
 {
  // Rejects names that are empty, longer than 240 UTF-8 bytes, ending in a space or dot, or
  // containing control or reserved characters. Also rejects Windows device names such as CON or
  // COM1, even when followed by spaces or an extension.
  if (name.Length == 0 || Utf8.GetByteCount(name) > 240 || name[^1] is ' ' or '.' || name.Any(c => c < ' ' || "<>:\"/\\|?*".Contains(c)) || Regex.IsMatch(name, @"^(con|prn|aux|nul|conin\$|conout\$|com[1-9¹²³]|lpt[1-9¹²³]) *(?:\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
   throw new InvalidDataException(DeskLanguage.Text("文件名不能安全恢复，请先重命名原文件。", "This name cannot be restored safely. Rename the original file first."));
 }
 /// <summary>
 /// The caller's key array is zeroed whether or not AesGcm construction succeeds.
 /// </summary>
 static AesGcm MakeCipher(byte[] key) { try { return new(key, TagSize); } finally { CryptographicOperations.ZeroMemory(key); } }
 static void Crypt(AesGcm aes, byte[] header, int index, Span<byte> clear, Span<byte> cipher, bool decrypt)
 {
  // The nonce is the header's 8-byte random prefix followed by the 4-byte big-endian segment
  // index.
  Span<byte> nonce = stackalloc byte[12]; header.AsSpan(24, 8).CopyTo(nonce); BinaryPrimitives.WriteInt32BigEndian(nonce[8..], index);
  if (decrypt) aes.Decrypt(nonce, cipher[..^TagSize], cipher[^TagSize..], clear, header); else aes.Encrypt(nonce, clear, cipher[..^TagSize], cipher[^TagSize..], header);
 }
 static string Publish(string temporary, string directory, string name)
 {
  for (int i = 0; i <= 999; i++)
  {
   string candidate = Path.Combine(directory, i == 0 ? name : $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
   // An IOException is ignored only when the candidate path already exists, so "a.txt" falls
   // through to "a (1).txt" up to "a (999).txt". Any other failure propagates.
   try { File.Move(temporary, candidate); return candidate; } catch (IOException) when (File.Exists(candidate) || Directory.Exists(candidate)) { }
  }
  throw new IOException(DeskLanguage.Text("同名文件过多，无法另存。", "Too many files have the same name to save a new copy."));
 }
}
