/*
 * Stands in for the host's API: EPiServer.Shell.Navigation.Internal, the mark of a menu provider
 * that belongs to a product of the host's maker.
 */
namespace EPiServer.Shell.Navigation.Internal;

public interface IEPiProductMenuProvider
{
}
