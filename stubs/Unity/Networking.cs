// Stand-in for the Unity engine's UnityEngine.Networking: a real HTTP request through HttpClient,
// finished by the time SendWebRequest returns.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        internal byte[] data;

        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly Uri uri;
        private readonly string method;
        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();

        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        /// <summary>Seconds; zero means no limit.</summary>
        public int timeout;
        public long responseCode;
        public bool isNetworkError;
        public string error;

        public UnityWebRequest(string url, string method)
        {
            uri = new Uri(url);
            this.method = method;
        }

        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var request = new HttpRequestMessage(new HttpMethod(method), uri);
            if (uploadHandler != null) request.Content = new ByteArrayContent(uploadHandler.data);
            foreach (var header in headers)
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null)
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            using (var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource())
            {
                try
                {
                    using (var response = Http.SendAsync(request, cts.Token).GetAwaiter().GetResult())
                    {
                        responseCode = (long)response.StatusCode;
                        var body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        if (downloadHandler != null) downloadHandler.data = body;
                    }
                }
                catch (OperationCanceledException)
                {
                    isNetworkError = true;
                    error = "Request timeout";
                }
                catch (Exception ex)
                {
                    isNetworkError = true;
                    error = ex.InnerException?.Message ?? ex.Message;
                }
            }
            request.Dispose();
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }
}
