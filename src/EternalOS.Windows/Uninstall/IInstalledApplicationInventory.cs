/*
 * Contract for asynchronously listing the installed applications, with cancellation support.
 */
namespace EternalOS.Windows.Uninstall;

public interface IInstalledApplicationInventory
{
	Task<IReadOnlyList<InstalledApplication>> GetInstalledApplicationsAsync(
		CancellationToken cancellationToken);
}
