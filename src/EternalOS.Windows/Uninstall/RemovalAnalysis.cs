namespace EternalOS.Windows.Uninstall;

/// <summary>
/// What removing one installed application would involve, as the analyzer reports it.
/// </summary>
public sealed record RemovalAnalysis;
