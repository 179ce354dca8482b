namespace NClip.Client.Core.Services;

/// <summary>
/// A failed call to the NClip server: the HTTP status (0 when the failure did not come from
/// HTTP) and the body the server sent with it.
/// </summary>
public class ApiException : Exception
{
    public int StatusCode { get; }
    public string? ResponseBody { get; }

    public ApiException(int statusCode, string message, string? responseBody = null)
        : base(message)
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }
}
