/*
 * Fake HTTP handler for unit tests: every request is recorded, then answered by the supplied
 * function. The function gets the request and its 1-based call number, so it can script a
 * different answer per call.
 */
using System.Net;
using System.Text;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

/// <summary>
/// Answers the plug-in's HTTP calls in a test and keeps the requests it saw
/// </summary>
public class TestHandler : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, int, HttpResponseMessage> _answer;

    public TestHandler(Func<HttpRequestMessage, int, HttpResponseMessage> answer)
    {
        _answer = answer;
    }

    public List<HttpRequestMessage> Requests { get; } = new();

    /// <summary>
    /// Builds a UTF-8 application/json response, OK unless another status is given.
    /// </summary>
    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        return Task.FromResult(_answer(request, Requests.Count));
    }
}
