/*
 * Stands in for the host's API: EPiServer.Core.StatusTransition, the version status a save moves
 * content from and to.
 */
namespace EPiServer.Core;

public readonly record struct StatusTransition(VersionStatus CurrentStatus, VersionStatus NextStatus);
