// Stand-in for Unity's web requests: real HTTP through HttpClient.
using System.Text;

namespace UnityEngine.Networking;

public class UnityWebRequest : IDisposable
{
    public enum Result { InProgress, Success, ConnectionError, ProtocolError }
    private static readonly HttpClient s_client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    private readonly Dictionary<string, string> m_headers = new();
    private readonly string m_url, m_method;
    public UploadHandlerRaw uploadHandler;
    public DownloadHandlerBuffer downloadHandler;
    public int timeout;
    public UnityWebRequest(string url, string method) => (m_url, m_method) = (url, method);
    public Result result { get; private set; }
    public long responseCode { get; private set; }
    public string error { get; private set; }
    public void SetRequestHeader(string name, string value) => m_headers[name] = value;
    public void Dispose() { }
    public AsyncOperation SendWebRequest()
    {
        var op = new AsyncOperation();
        Task.Run(async () =>
        {
            try
            {
                // A null uploadHandler or downloadHandler throws inside the task and ends as
                // ConnectionError; Unity then sends no body or discards the response.
                using var request = new HttpRequestMessage(new HttpMethod(m_method), m_url) { Content = new ByteArrayContent(uploadHandler.m_data) };
                foreach (var h in m_headers)
                    if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value)) request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using var cts = new CancellationTokenSource(timeout > 0 ? timeout * 1000 : -1);
                using var response = await s_client.SendAsync(request, cts.Token);
                responseCode = (long)response.StatusCode;
                downloadHandler.m_data = await response.Content.ReadAsByteArrayAsync();
                (result, error) = response.IsSuccessStatusCode ? (Result.Success, null) : (Result.ProtocolError, $"HTTP/1.1 {responseCode} {response.ReasonPhrase}");
            }
            catch (Exception e) { (result, error) = (Result.ConnectionError, e.Message); }
            op.isDone = true;
        });
        return op;
    }
}

public class UploadHandlerRaw
{
    internal readonly byte[] m_data;
    public UploadHandlerRaw(byte[] data) => m_data = data;
}

public class DownloadHandlerBuffer
{
    internal byte[] m_data;
    public string text => m_data == null ? null : Encoding.UTF8.GetString(m_data);
}
