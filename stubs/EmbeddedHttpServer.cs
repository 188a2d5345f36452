// Stand-in for the maker's "EmbeddedHttpServer" library: a small HTTP server on 127.0.0.1 through
// System.Net.HttpListener, with only the members that WebServiceCore and its example call.
using EmbeddedHttpServer.Constants;
using EmbeddedHttpServer.Core;
using EmbeddedHttpServer.Exceptions;
using EmbeddedHttpServer.Methods;
using EmbeddedHttpServer.Utils;
using logger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using TemplateObjet;

namespace EmbeddedHttpServer {
    public class HttpServer {
        private readonly HttpListener _Listener = new HttpListener();
        private readonly List<HttpResource> _Resources = new List<HttpResource>();

        public readonly ULog Logs = new ULog("http");
        public readonly SessionsManager SessionsManager = new SessionsManager();
        /// <summary>
        /// Port annoncé pour HTTPS ; ce serveur ne sert que HTTP
        /// </summary>
        public int SSLPort = 443;

        public HttpServer(int port) {
            _Listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public void AddResource(HttpResource resource) {
            lock (_Resources) {
                _Resources.Add(resource);
            }
        }

        public void Start() {
            _Listener.Start();
            Task.Run(async () => {
                while (_Listener.IsListening) {
                    HttpListenerContext context;
                    try {
                        context = await _Listener.GetContextAsync();
                    }
                    catch (Exception) {
                        return;
                    }
                    _ = Task.Run(() => ServeAsync(context));
                }
            });
        }

        public void Stop() {
            _Listener.Close();
        }

        /// <summary>
        /// Le chemin identique gagne, sinon un chemin dont chaque segment '*' vaut un segment
        /// </summary>
        private HttpResource FindResource(string path) {
            string wanted = path.TrimStart('/');
            string[] parts = wanted.Split('/');
            lock (_Resources) {
                return _Resources.FirstOrDefault(r => r.Path.TrimStart('/') == wanted)
                    ?? _Resources.FirstOrDefault(r => {
                        string[] resourceParts = r.Path.TrimStart('/').Split('/');
                        return resourceParts.Length == parts.Length && resourceParts.Zip(parts, (a, b) => a == "*" || a == b).All(ok => ok);
                    });
            }
        }

        private async Task ServeAsync(HttpListenerContext context) {
            HttpResponse response = new HttpResponse(new HttpRequest(this, context.Request));
            try {
                HttpResource resource = FindResource(context.Request.Url.AbsolutePath);
                if (resource == null) {
                    throw new HttpErrorException(HttpStatusCode.NotFound, "Ressource introuvable", false);
                }
                await resource.ProcessAsync(response);
            }
            catch (HttpErrorException ex) {
                response.ConfigureResponseString(ex.Message, "text/plain; charset=utf-8", ex.ErrorCode);
            }
            catch (Exception ex) {
                Logs.Log(LogLevel.Error, "Erreur sur {0}", ex, context.Request.Url.AbsolutePath);
                response.ConfigureResponseString(ex.Message, "text/plain; charset=utf-8", HttpStatusCode.InternalServerError);
            }
            try {
                await response.SendAsync(context.Response);
            }
            catch (Exception ex) {
                Logs.Log(LogLevel.Warning, "Réponse non envoyée pour {0}", ex, context.Request.Url.AbsolutePath);
            }
        }
    }
}

namespace EmbeddedHttpServer.Constants {
    public enum HttpZipTransferPolicy {
        Never
    }
}

namespace EmbeddedHttpServer.Exceptions {
    public class HttpErrorException : Exception {
        public readonly HttpStatusCode ErrorCode;
        /// <summary>
        /// Erreur attendue d'une API, qui n'est pas journalisée comme une faute
        /// </summary>
        public readonly bool APIError;

        public HttpErrorException(HttpStatusCode errorCode, string message, bool apiError) : base(message) {
            ErrorCode = errorCode;
            APIError = apiError;
        }
    }
}

namespace EmbeddedHttpServer.Methods {
    public delegate void HttpCallback(HttpResponse lnk);

    public delegate Task HttpCallbackAsync(HttpResponse lnk);
}

namespace EmbeddedHttpServer.Utils {
    public class SessionsManager {
        private readonly ConcurrentDictionary<string, HttpSession> _Sessions = new ConcurrentDictionary<string, HttpSession>();

        public void RegisterSession(HttpSession session) {
            _Sessions[session.Id] = session;
        }

        public HttpSession FetchById(string id) {
            _Sessions.TryGetValue(id, out HttpSession session);
            return Touch(session);
        }

        public HttpSession FetchByEpId(string epId) {
            return _Sessions.Values.Where(s => s.EpId == epId).Select(Touch).FirstOrDefault(s => s != null);
        }

        /// <summary>
        /// Une session inactive depuis plus que son délai est oubliée
        /// </summary>
        private HttpSession Touch(HttpSession session) {
            if (session != null && session.MaxIdleTime.HasValue && DateTime.UtcNow - session.LastAccess > session.MaxIdleTime.Value) {
                _Sessions.TryRemove(session.Id, out _);
                return null;
            }
            if (session != null) {
                session.LastAccess = DateTime.UtcNow;
            }
            return session;
        }
    }

    /// <summary>
    /// Traitement d'une requête
    /// </summary>
    public class OwnedTraitment : ProgressTraitment, IDisposable {
        public OwnedTraitment(HttpRequest request) : base(request.Method + " " + request.URI.AbsolutePath + " #" + Guid.NewGuid().ToString("N")) {
        }

        public void Dispose() {
        }
    }
}

namespace EmbeddedHttpServer.Core {
    public class HttpSession {
        public readonly string Id = Guid.NewGuid().ToString("N");
        public readonly string EpId;
        public readonly TimeSpan? MaxIdleTime;
        internal DateTime LastAccess = DateTime.UtcNow;

        public HttpSession(string epId = null, TimeSpan? maxIdleTime = null) {
            EpId = epId;
            MaxIdleTime = maxIdleTime;
        }
    }

    public class HttpRequest {
        public readonly HttpServer HttpServer;
        public readonly string Method;
        public readonly Uri URI;
        public readonly NameValueCollection Headers;
        public readonly NameValueCollection QueryData;
        public readonly IPEndPoint RemoteEndpoint;
        public readonly bool IsSSL;
        public readonly Stream RequestBodyStream;

        public HttpRequest(HttpServer server, HttpListenerRequest request) {
            HttpServer = server;
            Method = request.HttpMethod;
            URI = request.Url;
            Headers = request.Headers;
            QueryData = HttpUtility.ParseQueryString(request.Url.Query);
            RemoteEndpoint = request.RemoteEndPoint;
            IsSSL = request.IsSecureConnection;
            RequestBodyStream = request.InputStream;
        }

        public string Accept => Headers["Accept"];
        public string ContentType => Headers["Content-Type"];
        public string Origin => Headers["Origin"];
        public ULog Logs => HttpServer.Logs;
        public HttpSession Session { get; private set; }

        public void ReinitSession(HttpSession session) {
            Session = session;
        }
    }

    public class HttpResponse {
        public readonly HttpRequest Request;
        public string ContentType;
        public HttpStatusCode ResponseCode = HttpStatusCode.OK;
        private readonly NameValueCollection _Headers = new NameValueCollection();
        private Stream _Body;

        public HttpResponse(HttpRequest request) {
            Request = request;
        }

        public void SetHeader(string name, string value) {
            _Headers[name] = value;
        }

        public int GetSSLPort() {
            return Request.HttpServer.SSLPort;
        }

        /// <summary>
        /// Renvoie le flux où écrire le corps ; l'indication de transfert n'est pas utilisée ici
        /// </summary>
        public Stream ConfigureResponseStream(string contentType, HttpStatusCode code, int transferHint = 0) {
            MemoryStream body = new MemoryStream();
            ConfigureResponseStream(body, contentType, code, false);
            return body;
        }

        public void ConfigureResponseStream(Stream body, string contentType, HttpStatusCode code, bool transferHint) {
            ContentType = contentType;
            ResponseCode = code;
            _Body = body;
        }

        public void ConfigureResponseString(string text, string contentType, HttpStatusCode code) {
            ConfigureResponseStream(new MemoryStream(Encoding.UTF8.GetBytes(text)), contentType, code, false);
        }

        public void ConfigureResponseString(StringBuilder text, string contentType, HttpStatusCode code) {
            ConfigureResponseString(text.ToString(), contentType, code);
        }

        internal async Task SendAsync(HttpListenerResponse output) {
            byte[] body = new byte[0];
            if (_Body != null) {
                using (_Body) {
                    MemoryStream memory = _Body as MemoryStream;
                    if (memory == null) {
                        memory = new MemoryStream();
                        await _Body.CopyToAsync(memory);
                    }
                    body = memory.ToArray();
                }
            }
            output.StatusCode = (int)ResponseCode;
            foreach (string name in _Headers) {
                output.Headers[name] = _Headers[name];
            }
            if (ContentType != null) {
                output.ContentType = ContentType;
            }
            output.ContentLength64 = body.Length;
            await output.OutputStream.WriteAsync(body, 0, body.Length);
            output.Close();
        }
    }

    public abstract class HttpResource {
        public readonly string Path;

        protected HttpResource(string path) {
            Path = path;
        }

        public abstract Task ProcessAsync(HttpResponse response);

        public static string GetContentTypeFromFileExtension(string extension) {
            switch (extension.TrimStart('.').ToLower()) {
                case "html":
                    return "text/html; charset=utf-8";
                case "css":
                    return "text/css; charset=utf-8";
                case "js":
                    return "application/javascript; charset=utf-8";
                case "json":
                    return "application/json; charset=utf-8";
                case "md":
                    return "text/markdown; charset=utf-8";
                case "txt":
                    return "text/plain; charset=utf-8";
                case "png":
                    return "image/png";
                case "jpg":
                case "jpeg":
                    return "image/jpeg";
                case "svg":
                    return "image/svg+xml";
                default:
                    return "application/octet-stream";
            }
        }
    }

    public class HttpResourceFromCallback : HttpResource {
        private readonly HttpCallbackAsync _Callback;

        public HttpResourceFromCallback(string path, HttpCallback callback) : base(path) {
            _Callback = (lnk) => {
                callback(lnk);
                return Task.CompletedTask;
            };
        }

        protected HttpResourceFromCallback(string path, HttpCallbackAsync callback) : base(path) {
            _Callback = callback;
        }

        public override Task ProcessAsync(HttpResponse response) {
            return _Callback(response);
        }
    }

    public class HttpResourceFromCallbackAsync : HttpResourceFromCallback {
        public HttpResourceFromCallbackAsync(string path, HttpCallbackAsync callback) : base(path, callback) {
        }
    }

    /// <summary>
    /// Sert la ressource embarquée de l'assemblage chargé qui la contient
    /// </summary>
    public class HttpResourceFromManifest : HttpResource {
        private readonly string _ManifestName;

        public HttpResourceFromManifest(string path, string manifestName, HttpZipTransferPolicy cachePolicy = HttpZipTransferPolicy.Never) : base(path) {
            _ManifestName = manifestName;
        }

        public override Task ProcessAsync(HttpResponse response) {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)) {
                Stream stream = asm.GetManifestResourceStream(_ManifestName);
                if (stream != null) {
                    response.ConfigureResponseStream(stream, GetContentTypeFromFileExtension(_ManifestName.Substring(_ManifestName.LastIndexOf('.') + 1)), HttpStatusCode.OK, false);
                    return Task.CompletedTask;
                }
            }
            throw new HttpErrorException(HttpStatusCode.NotFound, string.Format("Ressource {0} introuvable", _ManifestName), false);
        }
    }

    public class HttpResourceRedirection : HttpResource {
        private readonly string _Target;
        private readonly bool _Permanent;

        public HttpResourceRedirection(string path, string target, bool permanent) : base(path) {
            _Target = target;
            _Permanent = permanent;
        }

        public override Task ProcessAsync(HttpResponse response) {
            response.SetHeader("Location", _Target);
            response.ResponseCode = _Permanent ? HttpStatusCode.MovedPermanently : HttpStatusCode.Found;
            return Task.CompletedTask;
        }
    }
}
