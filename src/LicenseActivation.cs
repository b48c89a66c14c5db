/*
 * Hashes the embedded P-256 public key and passes that fingerprint, with a fresh 32-byte random
 * nonce, to native guard calls. EvaluateAccess turns the native status, mode and flags into a
 * DeskAccessState; on any filtered failure it shows a warning and returns an Exit state.
 * ActivateWithKey takes a fingerprint of the same form and maps the native return code to null or
 * a localized message.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Zentario.Desk;

/// <summary>
/// Windows 承载层：用嵌入的 SPKI 指纹和 CNG 随机数调用原生授权引擎。
/// </summary>
internal static class LicenseActivation
{
    /// <summary>
    /// The hash is taken over the DER SubjectPublicKeyInfo exported from the parsed key rather than
    /// over the PEM text, so the result is always 32 bytes.
    /// </summary>
    private static byte[] LoadEmbeddedPublicKeyHash()
    {
        using Stream? stream = typeof(LicenseActivation).Assembly
            .GetManifestResourceStream("desk-license-public.pem")
            ?? throw new InvalidDataException(DeskLanguage.Text(
                "此版本未配置授权公钥，请获取正式发布包。",
                "This build has no license verification key. Use an official release."));
        using var reader = new StreamReader(stream);
        using ECDsa ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(reader.ReadToEnd());
        // Both the 256-bit size and the curve OID must match. A missing resource or a wrong key
        // throws InvalidDataException, which EvaluateAccess catches and turns into an Exit state.
        if (ecdsa.KeySize != 256 || ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
        {
            throw new InvalidDataException(DeskLanguage.Text(
                "授权公钥不是 P-256 公钥。",
                "The license verification key is not a P-256 public key."));
        }

        return SHA256.HashData(ecdsa.ExportSubjectPublicKeyInfo());
    }

    /// <summary>评估启动模式；任何安全失败都会提示并返回退出模式。</summary>
    public static DeskAccessState EvaluateAccess(string profile)
    {
        try
        {
            byte[] spkiSha256 = LoadEmbeddedPublicKeyHash();
            // A new nonce is drawn on each call, and the returned state keeps it together with the
            // native output nonce.
            byte[] clientNonce = RandomNumberGenerator.GetBytes(32);
            byte[] outputLicenseId = new byte[65];
            byte[] outputNonce = new byte[32];
            int status = GuardNative.DeskGuard_Evaluate(
                profile,
                spkiSha256,
                clientNonce,
                outputLicenseId,
                out int mode,
                out int daysRemaining,
                out int flags,
                outputNonce);
            // A nonzero status is thrown as InvalidDataException so it reaches the same catch as
            // other failures. Codes -3 and -2 get specific messages, and other codes are shown
            // with their number.
            if (status != 0)
            {
                string message = status switch
                {
                    -3 => DeskLanguage.Text("无法读取有效的 Windows 设备标识。", "Could not read a valid Windows device identifier."),
                    -2 => DeskLanguage.Text("授权公钥完整性校验失败，请使用官方安装包。", "License public key integrity check failed."),
                    _ => DeskLanguage.Text($"安全内核校验失败（错误码 {status}）。", $"Security core check failed ({status})."),
                };
                throw new InvalidDataException(message);
            }

            // For example, the bytes "AB12" followed by a zero give zero = 4 and the id "AB12".
            // With no zero byte, only the first 64 bytes are read.
            int zero = Array.IndexOf(outputLicenseId, (byte)0);
            string licenseId = Encoding.ASCII.GetString(outputLicenseId, 0, zero >= 0 ? zero : 64);
            // Any mode outside 1 to 3, including 0 or a negative value, falls to ExpiredVaultOnly.
            DeskStartupMode startupMode = mode switch
            {
                1 => DeskStartupMode.Authorized,
                2 => DeskStartupMode.TrialFull,
                3 => DeskStartupMode.ReadOnlyGrace,
                _ => DeskStartupMode.ExpiredVaultOnly,
            };
            // Flag bit 1 sets invalidLicense, bit 4 sets clockTampered and bit 2 sets
            // trialCorrupted, so flags = 5 means an invalid license with clock tampering.
            return new DeskAccessState(
                startupMode,
                licenseId,
                daysRemaining,
                (flags & 1) != 0,
                (flags & 4) != 0,
                (flags & 2) != 0,
                profile,
                spkiSha256,
                clientNonce,
                outputNonce);
        }
        catch (Exception exception)
            when (exception is IOException or InvalidDataException or UnauthorizedAccessException
                or System.Security.SecurityException or ArgumentException
                or CryptographicException or DllNotFoundException or EntryPointNotFoundException)
        {
            PromptWindow.ShowWarning(
                null,
                DeskLanguage.Text("无法验证 ZentaRio Desk 授权", "Could not verify the ZentaRio Desk license"),
                exception.Message);
            // The exit state carries an empty id and zero-filled 32-byte arrays in place of the
            // fingerprint and the nonces.
            return new DeskAccessState(
                DeskStartupMode.Exit,
                deviceCode: "",
                daysLeft: 0,
                invalidLicense: false,
                clockTampered: false,
                trialCorrupted: false,
                profile,
                new byte[32],
                new byte[32],
                new byte[32]);
        }
    }

    /// <summary>激活步骤。返回 null 表示成功，否则返回本地化提示。</summary>
    internal static string? ActivateWithKey(string profile, byte[] spkiSha256, string code)
    {
        // Only a missing library or entry point is caught here. Any other exception propagates to
        // the caller.
        try
        {
            byte[] clientNonce = RandomNumberGenerator.GetBytes(32);
            byte[] outputNonce = new byte[32];
            int returned = GuardNative.DeskGuard_Activate(profile, spkiSha256, code, clientNonce, outputNonce);
            // A return of 0 gives null for success, and 1 means the code was rejected for this
            // device. Any other value besides -2 is reported with its number.
            return returned switch
            {
                0 => null,
                1 => DeskLanguage.Text(
                    "授权码无效，或不属于此设备。",
                    "The license code is invalid or belongs to a different device."),
                -2 => DeskLanguage.Text(
                    "授权公钥校验失败，请使用官方安装包。",
                    "License public key integrity check failed."),
                _ => DeskLanguage.Text($"激活失败（错误码 {returned}）。", $"Activation failed ({returned}).")
            };
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return DeskLanguage.Text(
                "安全授权组件缺失或损坏，请重新安装官方版本。",
                "Security module missing or damaged. Reinstall an official build.");
        }
    }
}
