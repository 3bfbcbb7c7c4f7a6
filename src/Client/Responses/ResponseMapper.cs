/*
 * Turns an HTTP reply into a Result: any 2xx gives Ok, anything else gives Error.
 */
namespace Dalnonix.Graph.Cms.Client.Responses;

internal static class ResponseMapper
{
	internal static Result ToGraphResult(this HttpResponseMessage responseMessage)
	{
		if (!responseMessage.IsSuccessStatusCode)
		{
			return Result.Error;
		}
		return Result.Ok;
	}
}
