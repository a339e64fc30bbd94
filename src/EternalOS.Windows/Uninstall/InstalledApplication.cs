namespace EternalOS.Windows.Uninstall;

/// <summary>
/// One application installed on this computer, as the inventory lists it.
/// </summary>
public sealed record InstalledApplication;
