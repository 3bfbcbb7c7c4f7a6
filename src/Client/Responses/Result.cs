/*
 * Call outcome; Error is 0, so an unset Result reads as Error.
 */
namespace Dalnonix.Graph.Cms.Client.Responses;

internal enum Result
{
	Error,
	Ok,
	Warning
}
