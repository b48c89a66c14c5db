using System.Security.Cryptography;
using System.Text;

namespace Zentario.Desk;

/// <summary>Offline signatures for PD1 permanent codes bound to a device code.</summary>
internal static class DeskLicense
{
    const string Prefix = "PD1.";
    /// <summary>
    /// Exactly 64 uppercase hex characters. Lowercase is rejected.
    /// </summary>
    public static bool IsDeviceCode(string code) => code.Length == 64 && code.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    static byte[] Message(string device) => Encoding.ASCII.GetBytes("ZentaRio Desk|device|permanent|v1|" + device);

    /// <summary>Signs the permanent-license message for a device code.</summary>
    public static string Sign(ECDsa signer, string device)
    {
        if (!IsDeviceCode(device) || signer.KeySize != 256) throw new ArgumentException("设备码或签名密钥无效。");
        // With a 256-bit key, SignData's default format gives 64 bytes. That is 88 Base64
        // characters, which becomes 86 once padding is trimmed.
        return Prefix + Base64Url(signer.SignData(Message(device), HashAlgorithmName.SHA256));
    }
    static string Base64Url(ReadOnlySpan<byte> bytes) => Convert.ToBase64String(bytes, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
