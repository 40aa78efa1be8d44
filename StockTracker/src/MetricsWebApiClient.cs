/*
 * Sends named usage events as JSON to a fixed metrics endpoint, tagging each with the client id
 * and app version given at construction. One static HttpClient is shared by every instance.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using Shared;

namespace StockTracker;

public class MetricsWebApiClient : IMetricsClient
{
    string _clientId = String.Empty;
    string _appVersion = String.Empty;

    static readonly HttpClient client = new HttpClient();

    private const string MetricURL = "https://metrics-api.example/metric";

    private MetricsWebApiClient() { }

    public MetricsWebApiClient(string clientId, string appVersion)
    {
        _clientId = clientId;
        _appVersion = appVersion;
    }

    public async Task PostEvent(string Name)
    {
        var metric = new Metric(_clientId, _appVersion, Name);
        string jsonString = JsonSerializer.Serialize(metric);
        // The response body returned by PostDataAsync is discarded, so a caller sees only
        // completion or an exception.
        await PostDataAsync(MetricURL, jsonString);
    }

    private async Task<string> PostDataAsync(string url, string jsonData)
    {
        try
        {
            var content = new StringContent(jsonData, Encoding.UTF8, "application/json");

            // Only HttpRequestException is caught here, including the one raised by
            // EnsureSuccessStatusCode; it is traced and turned into a null result. Other
            // exceptions, such as a timeout's TaskCanceledException, reach the caller of
            // PostEvent.
            HttpResponseMessage response = await client.PostAsync(url, content);
            response.EnsureSuccessStatusCode();   // throws an exception if the http response is not in the 2xx range
            string responseData = await response.Content.ReadAsStringAsync();

            return responseData;
        }
        catch (HttpRequestException e)
        {
            Trace.WriteLine("Request error: " + e.Message);
            return null;
        }
    }
}
