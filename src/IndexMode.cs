namespace Zentario.Desk;

/// <summary>Index layout chosen on the command line: none, --compact or --e-compact.</summary>
public enum IndexMode { Original, Compact, ECompact }
