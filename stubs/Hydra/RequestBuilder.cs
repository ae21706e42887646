// Stand-in for Hydra, the maker's HTTP helper library: only what BotWorkerApiHelper calls.
using Hydra.Http.Body;

namespace Hydra.Http;

/// <summary>
/// Collects the parts of a request and builds the HttpRequestMessage.
/// </summary>
public class RequestBuilder
{
    private string _url = "";
    private HttpMethod _method = HttpMethod.Get;
    private Dictionary<string, object> _headers = [];
    private JsonBody? _body;

    public RequestBuilder SetUrl(string url)
    {
        _url = url;
        return this;
    }

    public RequestBuilder SetMethod(HttpMethod method)
    {
        _method = method;
        return this;
    }

    public RequestBuilder SetHeaders(Dictionary<string, object> headers)
    {
        _headers = headers;
        return this;
    }

    public RequestBuilder SetBody(JsonBody body)
    {
        _body = body;
        return this;
    }

    public Task<HttpRequestMessage> Build()
    {
        var request = new HttpRequestMessage(_method, _url) { Content = _body?.ToContent() };
        foreach (var header in _headers)
            request.Headers.TryAddWithoutValidation(header.Key, header.Value?.ToString());
        return Task.FromResult(request);
    }
}
