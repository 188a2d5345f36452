/*
 * Starts a real HttpServer on a free loopback port and returns an HttpClient aimed at it. The
 * server runs either the Example program or a RestAPIManager set up by the caller. Call sends one
 * request with an optional JSON body and at most one extra header. It returns the status, the body
 * as text and the raw response, which tests use to check headers.
 */
using EmbeddedHttpServer;
using RepGestionBase;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using TemplateObjet;
using WebServiceCore.RestApi;

namespace WebServiceCore.Tests {
    /// <summary>
    /// Démarre un vrai serveur sur un port libre de 127.0.0.1 et l'appelle en HTTP
    /// </summary>
    internal static class TestServer {
        private static int FreePort() {
            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // server can bind to that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static HttpClient Client(int port) {
            // Redirects are not followed, so tests can see a 301 and its Location.
            return new HttpClient(new HttpClientHandler() { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:" + port) };
        }

        /// <summary>
        /// Le programme d'exemple tel que son Main le démarre
        /// </summary>
        public static HttpClient StartExample(string apiKey = "demo/secret") {
            int port = FreePort();
            Example.Program.Start(port, apiKey);
            return Client(port);
        }

        public static HttpClient Start(Action<RestAPIManager> setup, Func<HttpServer, RestAPIManager> createManager = null) {
            int port = FreePort();
            HttpServer server = new HttpServer(port);
            // The manager comes from createManager when given, else a default RestAPIManager.
            // setup runs before Start, so the APIs are registered before any request.
            setup(createManager?.Invoke(server) ?? new RestAPIManager(server, new ReplicationDaemon(), new ProgressTraitment("tests")));
            server.Start();
            return Client(port);
        }

        public static async Task<(HttpStatusCode Code, string Body, HttpResponseMessage Response)> Call(this HttpClient client, string method, string path, string body = null, string header = null, string value = null) {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), path);
            if (body != null) {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            if (header != null) {
                // TryAddWithoutValidation sends the value as given, such as demo/secret or a
                // token, without header format checks.
                request.Headers.TryAddWithoutValidation(header, value);
            }
            HttpResponseMessage response = await client.SendAsync(request);
            // The body is read for every status, so tests can check error messages.
            return (response.StatusCode, await response.Content.ReadAsStringAsync(), response);
        }
    }
}
