/*
 * P/Invoke declarations for the native licence library, bound at first call. Strings are
 * marshalled as UTF-16, and ExactSpelling binds each export by its exact name, with no A or W
 * suffix.
 */
using System.Runtime.InteropServices;

namespace Zentario.Desk;

/// <summary>Entry points of the native licence engine; a missing library throws DllNotFoundException.</summary>
internal static class GuardNative
{
    private const string Library = "DeskGuard";

    [DllImport(Library, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int DeskGuard_Evaluate(string profile, byte[] spkiSha256, byte[] clientNonce, byte[] licenseId,
        out int mode, out int daysRemaining, out int flags, byte[] nonce);

    [DllImport(Library, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int DeskGuard_Activate(string profile, byte[] spkiSha256, string code, byte[] clientNonce, byte[] nonce);

    /// <summary>
    /// No CharSet is set here, since this export takes no strings.
    /// </summary>
    [DllImport(Library, ExactSpelling = true)]
    internal static extern int DeskGuard_VerifyProof(int mode, int daysLeft, byte[] nonce, byte[] proof);
}
