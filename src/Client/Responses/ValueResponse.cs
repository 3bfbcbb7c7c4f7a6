/*
 * Response with a payload; it converts implicitly to Value, which is null when unset.
 */
namespace Dalnonix.Graph.Cms.Client.Responses;

internal class ValueResponse<T> : Response
{
	public T? Value { get; set; }

	public static implicit operator T?(ValueResponse<T> valueResponse)
	{
		return valueResponse.Value;
	}
}
