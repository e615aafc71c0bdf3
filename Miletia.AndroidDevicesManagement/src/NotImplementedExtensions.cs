/*
 * Adds a PatchAsync extension for HttpClient. It builds an HttpRequestMessage with a custom PATCH
 * method and the given content, then returns the task from SendAsync.
 */
namespace Miletia.AndroidDevicesManagement;

using System;
using System.Net.Http;
using System.Threading.Tasks;

public static class NotImplementedExtensions
{
    // see https://stackoverflow.com/questions/7972337/how-to-use-the-patch-method-in-httpclient
    public static Task<HttpResponseMessage> PatchAsync(this HttpClient httpClient, Uri requestUri, HttpContent content)
    {
        var method = new HttpMethod("PATCH");
        var request = new HttpRequestMessage(method, requestUri)
        {
            Content = content
        };

        return httpClient.SendAsync(request);
    }
}
