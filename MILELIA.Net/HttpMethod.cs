namespace MILELIA.Net
{
	/// <summary>
	/// The request method that HttpClient.GetBuffer sends.
	/// </summary>
	public enum HttpMethod
	{
		GET,
		POST,
		HEAD
	}
}
