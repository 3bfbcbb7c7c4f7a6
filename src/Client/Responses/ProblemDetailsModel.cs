/*
 * Error details from a failed call; every field is nullable.
 */
namespace Dalnonix.Graph.Cms.Client.Responses;

internal class ProblemDetailsModel
{
	public string? Type { get; set; }

	public string? Title { get; set; }

	public int? Status { get; set; }

	public string? Detail { get; set; }
}
