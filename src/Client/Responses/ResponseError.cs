/*
 * Status code plus message; Message defaults to empty, not null.
 */
namespace Dalnonix.Graph.Cms.Client.Responses;

internal class ResponseError
{
	public int Status { get; set; }

	public string Message { get; set; } = string.Empty;
}
