/*
 * Stands in for the host's API: EPiServer.Enterprise, the events of content imports.
 */
using EPiServer.Enterprise.Transfer;

namespace EPiServer.Enterprise;

public delegate void ImportingEventHandler(ITransferContext transferContext, DataImporterContextEventArgs e);

public interface IDataImportEvents
{
    /// <summary>Raised when an import has finished.</summary>
    event ImportingEventHandler Completed;
}

public class DataImporterContextEventArgs : EventArgs
{
}
