namespace Zentario.Desk;

/// <summary>
/// Captures hardware details about the physical disk backing a volume.
/// </summary>
/// <param name="DriveLetter">Drive letter this profile applies to.</param>
/// <param name="IsSsd">True if the device is solid-state.</param>
/// <param name="MediaKind">Detected media type.</param>
/// <param name="BusType">Bus interface.</param>
/// <param name="Model">Device model string.</param>
/// <param name="SpindleRpm">Spindle speed in RPM; null if unknown.</param>
/// <param name="TotalBytes">Total volume capacity in bytes.</param>
/// <param name="UsedBytes">Bytes currently allocated on the volume.</param>
internal sealed record VolumeHardwareProfile(
    string DriveLetter,
    bool IsSsd,
    string MediaKind,
    string BusType,
    string Model,
    int? SpindleRpm,
    long TotalBytes,
    long UsedBytes);
