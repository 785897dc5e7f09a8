// Stand-in for the GraphQL.Client packages, which the package registry does not serve: the types and
// members the uploader uses. A request goes as JSON {query, variables} to the options' EndPoint
// through HttpClient; data, errors and the response headers come back.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client.Abstractions.Websocket;
using GraphQL.Client.Serializer.Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GraphQL
{
    public class GraphQLRequest
    {
        [JsonProperty("query")]
        public string Query { get; set; }

        [JsonProperty("variables")]
        public object Variables { get; set; }
    }

    public class GraphQLLocation
    {
        public long Line { get; set; }
        public long Column { get; set; }
    }

    public class GraphQLError
    {
        public string Message { get; set; }
        public GraphQLLocation[] Locations { get; set; }
        public object[] Path { get; set; }
        public JObject Extensions { get; set; }
    }

    public class GraphQLResponse<T>
    {
        public T Data { get; set; }
        public GraphQLError[] Errors { get; set; }
    }
}

namespace GraphQL.Client.Abstractions.Websocket
{
    public enum GraphQLWebsocketConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }
}

namespace GraphQL.Client.Serializer.Newtonsoft
{
    public class NewtonsoftJsonSerializer
    {
        public string SerializeToString(GraphQLRequest request) => JsonConvert.SerializeObject(request);
    }
}

namespace GraphQL.Client.Http
{
    public class GraphQLHttpRequest : GraphQLRequest
    {
    }

    public class GraphQLHttpResponse<T> : GraphQLResponse<T>
    {
        public HttpResponseHeaders ResponseHeaders { get; set; }
    }

    public static class GraphQLResponseExtensions
    {
        public static GraphQLHttpResponse<T> AsGraphQLHttpResponse<T>(this GraphQLResponse<T> response) => (GraphQLHttpResponse<T>)response;
    }

    public class GraphQLHttpClientOptions
    {
        public Uri EndPoint { get; set; }
    }

    public class GraphQLHttpClient : IDisposable
    {
        private readonly GraphQLHttpClientOptions options;
        private readonly NewtonsoftJsonSerializer serializer;

        public GraphQLHttpClient(GraphQLHttpClientOptions options, NewtonsoftJsonSerializer serializer)
        {
            this.options = options;
            this.serializer = serializer;
        }

        public HttpClient HttpClient { get; } = new HttpClient();

        /// <summary>
        /// No websocket is opened, so the state stays Disconnected.
        /// </summary>
        public IObservable<GraphQLWebsocketConnectionState> WebsocketConnectionState { get; } = new DisconnectedState();

        public Task<GraphQLResponse<T>> SendQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default) => SendAsync<T>(request, cancellationToken);

        public Task<GraphQLResponse<T>> SendMutationAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default) => SendAsync<T>(request, cancellationToken);

        private async Task<GraphQLResponse<T>> SendAsync<T>(GraphQLRequest request, CancellationToken cancellationToken)
        {
            var content = new StringContent(serializer.SerializeToString(request), Encoding.UTF8, "application/json");
            using (var message = await HttpClient.PostAsync(options.EndPoint, content, cancellationToken).ConfigureAwait(false))
            {
                var body = await message.Content.ReadAsStringAsync().ConfigureAwait(false);
                var response = JsonConvert.DeserializeObject<GraphQLHttpResponse<T>>(body);
                response.ResponseHeaders = message.Headers;
                return response;
            }
        }

        public void Dispose() => HttpClient.Dispose();

        private sealed class DisconnectedState : IObservable<GraphQLWebsocketConnectionState>, IDisposable
        {
            public IDisposable Subscribe(IObserver<GraphQLWebsocketConnectionState> observer)
            {
                observer.OnNext(GraphQLWebsocketConnectionState.Disconnected);
                return this;
            }

            public void Dispose()
            {
            }
        }
    }
}
