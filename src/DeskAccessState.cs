/*
 * Holds the licence outcome fixed at startup and turns it into capability flags. Each Can*
 * property pairs a set of allowed modes with VerifyIntegrity, which runs again on every read
 * rather than being cached, so a failing native proof check withdraws the capability at that
 * moment. Expired keeps searching, vault reading and decryption, while writing, encryption and
 * utility pages need Full, Trial or Demo.
 */
using System.Windows;
using System.Windows.Threading;

namespace Zentario.Desk;

internal sealed class DeskAccessState
{
    /// <summary>
    /// The nonce and proof are only passed to the native verifier on each check; this class does
    /// not read them itself.
    /// </summary>
    private readonly byte[] _sessionNonce;
    private readonly byte[] _sessionProof;
    private readonly string _profile;
    private readonly byte[] _spkiSha256;

    internal DeskAccessState(DeskStartupMode mode, string deviceCode, int daysLeft,
        bool invalidLicense, bool clockTampered, bool trialCorrupted, string profile, byte[] spkiSha256,
        byte[] sessionNonce, byte[] sessionProof)
    {
        Mode = mode;
        DeviceCode = deviceCode;
        DaysLeft = daysLeft;
        InvalidLicense = invalidLicense;
        ClockTampered = clockTampered;
        TrialCorrupted = trialCorrupted;
        _profile = profile;
        _spkiSha256 = spkiSha256;
        _sessionNonce = sessionNonce;
        _sessionProof = sessionProof;
    }

    public DeskStartupMode Mode { get; }
    public string DeviceCode { get; }
    public int DaysLeft { get; }
    public bool InvalidLicense { get; }
    public bool ClockTampered { get; }
    public bool TrialCorrupted { get; }
    public bool CanWriteIndex => Mode is DeskStartupMode.Full or DeskStartupMode.Trial or DeskStartupMode.Demo && VerifyIntegrity();
    /// <summary>
    /// Expired is in this list, so an expired licence can still search the index but cannot write
    /// to it.
    /// </summary>
    public bool CanSearchIndex => Mode is DeskStartupMode.Full or DeskStartupMode.Trial or DeskStartupMode.Expired or DeskStartupMode.Demo && VerifyIntegrity();
    public bool CanWriteVault => Mode is DeskStartupMode.Full or DeskStartupMode.Trial or DeskStartupMode.Demo && VerifyIntegrity();
    public bool CanReadVault => Mode is not DeskStartupMode.Unlicensed && VerifyIntegrity();
    public bool CanEncryptFiles => Mode is DeskStartupMode.Full or DeskStartupMode.Trial or DeskStartupMode.Demo && VerifyIntegrity();
    public bool CanDecryptFiles => Mode is not DeskStartupMode.Unlicensed && VerifyIntegrity();
    public bool CanUseUtilityPages => Mode is DeskStartupMode.Full or DeskStartupMode.Trial or DeskStartupMode.Demo && VerifyIntegrity();
    /// <summary>
    /// Demo passes without the native check and Unlicensed fails outright. Every other mode needs
    /// the verifier to return exactly 1 for the mode number and day count, so any other result
    /// counts as failure.
    /// </summary>
    internal bool VerifyIntegrity()
    {
        if (Mode is DeskStartupMode.Demo)
        {
            return true;
        }

        if (Mode is DeskStartupMode.Unlicensed)
        {
            return false;
        }

        // Any failure of the native verifier fails closed.
        try
        {
            return GuardNative.DeskGuard_VerifyProof((int)Mode, DaysLeft, _sessionNonce, _sessionProof) == 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Mode is read-only, so this instance keeps its startup mode whatever the activation returns.
    /// </summary>
    internal string? TryActivate(string code) => LicenseActivation.ActivateWithKey(_profile, _spkiSha256, code);
}
