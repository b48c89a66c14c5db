namespace Zentario.Desk;

/// <summary>
/// 1 to 3 are the native engine's modes and go back to its verifier as numbers. DeskAccessState's
/// names are aliases of the same values, so an activated licence keeps its write grants.
/// </summary>
internal enum DeskStartupMode
{
    Exit = 0,
    Authorized = 1,
    TrialFull = 2,
    ReadOnlyGrace = 3,
    ExpiredVaultOnly = 4,
    Demo = 5,
    Full = Authorized,
    Trial = TrialFull,
    Expired = ReadOnlyGrace,
    Unlicensed = Exit,
}
