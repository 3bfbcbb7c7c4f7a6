/*
 * Stands in for the host's API: EPiServer.Enterprise.Transfer.ITransferContext, what an import
 * brought in.
 */
using EPiServer.DataAbstraction;

namespace EPiServer.Enterprise.Transfer;

public interface ITransferContext
{
    /// <summary>GUIDs of the imported content, from the GUID in the package to the GUID given on import.</summary>
    IDictionary<Guid, Guid> LinkGuidMap { get; }

    IList<ContentType> ContentTypes { get; }
}
