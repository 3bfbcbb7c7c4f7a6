/*
 * Stands in for the host's API: EPiServer.Core.Transfer.IReferenceMap, a property that refers to
 * other content by permanent link (the links it holds are followed on export and import).
 */
namespace EPiServer.Core.Transfer;

public interface IReferenceMap
{
    IList<Guid> ReferencedPermanentLinkIds { get; }
}
