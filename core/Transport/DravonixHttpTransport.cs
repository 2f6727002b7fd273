/*
 * Turns a DravonixSdkRequest into an HTTP call against the configured base address and reads the
 * reply. Both SendAsync overloads go through SendCoreAsync, which fetches a fresh bearer token
 * when a provider is given and hands back only success replies. It reads and disposes failed
 * replies itself. The generic overload then reads the JSON body into T, and the other overload
 * discards the body.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dravonix.Sdk.Core.Authentication;
using Dravonix.Sdk.Core.Configuration;
using Dravonix.Sdk.Core.Errors;

namespace Dravonix.Sdk.Core.Transport;

/// <summary>
/// Sends each request as JSON over HTTP; a reply that is not a success becomes a
/// DravonixSdkException carrying the code and message of the reply's JSON body.
/// </summary>
public sealed class DravonixHttpTransport(
    HttpClient httpClient,
    DravonixSdkOptions options,
    IDravonixAccessTokenProvider? tokenProvider = null) : IDravonixTransport
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and the same settings serve
    /// request bodies, results and error bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<T> SendAsync<T>(DravonixSdkRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await SendCoreAsync(request, cancellationToken).ConfigureAwait(false);
        // The ! hides a null: a body holding JSON null comes back as null despite the non-nullable
        // T.
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false))!;
    }

    public async Task SendAsync(DravonixSdkRequest request, CancellationToken cancellationToken = default)
    {
        // The reply is only disposed, because reaching this line already means a success status.
        using var response = await SendCoreAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendCoreAsync(DravonixSdkRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Keys and values are percent-escaped, so a query of q = "a b" on path "x" gives
        // "x?q=a%20b"; an empty dictionary still appends a bare "?".
        var path = request.Query is null
            ? request.Path
            : request.Path + "?" + string.Join("&", request.Query.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));

        // A null BaseAddress throws here; a path starting with '/' would replace the base
        // address's own path instead of extending it.
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), new Uri(options.BaseAddress!, path));
        if (request.Body is not null)
        {
            message.Content = JsonContent.Create(request.Body, request.Body.GetType(), options: JsonOptions);
        }
        if (tokenProvider is not null)
        {
            // Asked again on every request, after the body is built, so each request carries
            // whatever token the provider returns at that moment.
            var token = await tokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        // The request message is disposed when this method returns; the success response is not,
        // and the caller's using owns it.
        var response = await httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        // Only failed replies are disposed here, after their body has been read as text.
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            ErrorBody? error = null;
            try
            {
                error = JsonSerializer.Deserialize<ErrorBody>(text, JsonOptions);
            }
            catch (JsonException)
            {
                // Not a JSON error body: the status code stands in for the code.
            }
            // Fallbacks: a 502 with an HTML body, or a body of JSON null, gives code HTTP_502 and
            // the raw text as message; a JSON body without a code keeps its message and gets
            // HTTP_<status>.
            throw new DravonixSdkException(error?.Code ?? $"HTTP_{(int)response.StatusCode}", error?.Message ?? text);
        }
    }

    private sealed record ErrorBody(string? Code, string? Message);
}
