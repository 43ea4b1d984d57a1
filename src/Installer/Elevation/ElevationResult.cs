namespace LorveDor.Installer.Installer.Elevation;

/// <summary>
/// ExitCode is nonzero only for a Failed outcome. Granted and Declined always carry 0.
/// </summary>
public readonly record struct ElevationResult(ElevationOutcome Outcome, int ExitCode);
