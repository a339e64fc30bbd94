/*
 * Contract for working out what removing one installed application involves, with cancellation
 * support.
 */
namespace EternalOS.Windows.Uninstall;

public interface IApplicationRemovalAnalyzer
{
	Task<RemovalAnalysis> AnalyzeAsync(
		InstalledApplication application,
		CancellationToken cancellationToken);
}
