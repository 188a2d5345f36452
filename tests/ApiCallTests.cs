/*
 * Runs the REST layer end to end over real HTTP: each test builds its own server through
 * TestServer, registers API types on the RestAPIManager, sends requests and checks the status
 * codes and bodies. The classes above ApiCallTests are fixtures. Their [RestApi] methods cover
 * route and query arguments, each kind of return value, thrown exceptions, resolvers that supply
 * instances and arguments, imported static methods, and a method whose name has no verb prefix.
 */
using EmbeddedHttpServer;
using EmbeddedHttpServer.Exceptions;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using WebServiceCore.RestApi;
using Xunit;

namespace WebServiceCore.Tests {
    public class Calc : IRestAPI {
        /// <summary>
        /// The route puts a in the path before Add. b is not in the route, so it is read from the
        /// query string: /Test/5/Add?b=2 gives 7.
        /// </summary>
        [RestApi(Route = "{a}/Add")]
        public int GetAdd(int a, int b) => a + b;

        /// <summary>
        /// The test expects 201 Created and the string serialized as JSON, quotes included.
        /// </summary>
        [RestApi]
        public RestApiResult<string> GetCreated() => new RestApiResult<string>("créé", HttpStatusCode.Created);

        /// <summary>
        /// A Stream result is expected to be sent as its raw bytes, so the body is brut with no
        /// JSON quotes.
        /// </summary>
        [RestApi(ContentType = "text/plain")]
        public Stream GetStream() => new MemoryStream(Encoding.UTF8.GetBytes("brut"));

        /// <summary>
        /// A void method is expected to answer 200 with an empty body.
        /// </summary>
        [RestApi]
        public void GetNothing() {
        }

        [RestApi]
        public async Task<int> GetLaterAsync() {
            // Task.Yield makes the method return a task that has not finished yet, so the server
            // must really await it to get 42.
            await Task.Yield();
            return 42;
        }

        /// <summary>
        /// The status carried by an HttpErrorException is expected to reach the client: 409, with
        /// the message in the body.
        /// </summary>
        [RestApi]
        public void GetConflict() => throw new HttpErrorException(HttpStatusCode.Conflict, "conflit", true);

        /// <summary>
        /// Only the inner exception is a FileNotFoundException. The expected 404, with the body
        /// lecture : absent, shows that inner exceptions are inspected and that both messages are
        /// joined.
        /// </summary>
        [RestApi]
        public void GetMissingFile() => throw new Exception("lecture", new FileNotFoundException("absent"));

        /// <summary>
        /// Any other exception is expected to become 500 with its message.
        /// </summary>
        [RestApi]
        public void GetFailure() => throw new InvalidOperationException("panne");
    }

    /// <summary>
    /// The test's resolver supplies this argument type. Disposed shows whether the server disposed
    /// it once the call was over.
    /// </summary>
    public class Tracked : IDisposable {
        public bool Disposed;

        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Has no parameterless constructor, so it can only be served when a ResolvePlugsInstance
    /// handler creates it.
    /// </summary>
    public class Injected : IRestAPI {
        private readonly string _Name;

        public Injected(string name) {
            _Name = name;
        }

        /// <summary>
        /// The body records the argument's state during the call: ouvert means it was disposed only
        /// after the method ran.
        /// </summary>
        [RestApi]
        public string GetName(Tracked tracked) => _Name + (tracked.Disposed ? " fermé" : " ouvert");
    }

    public static class SharedOps {
        [RestApi]
        public static string GetPing() => "pong";
    }

    /// <summary>
    /// SharedOps does not implement IRestAPI. Its static GetPing is served through this import,
    /// under Importer's route.
    /// </summary>
    [RestApiImport(typeof(SharedOps))]
    public class Importer : IRestAPI {
    }

    /// <summary>
    /// FetchTwo has no verb prefix. The test expects this to leave the whole type unregistered, so
    /// even GetOne answers 404.
    /// </summary>
    public class NoVerb : IRestAPI {
        [RestApi]
        public int GetOne() => 1;

        [RestApi]
        public int FetchTwo() => 2;
    }

    public class ApiCallTests {
        [Fact]
        public async Task ExampleRoundTrip() {
            var client = TestServer.StartExample();
            var created = await client.Call("POST", "/Core/Items/Item", "{\"Name\":\"Stylo\"}");
            Assert.Equal(HttpStatusCode.OK, created.Code);
            // The first item created in a new Example server gets Id 1.
            Assert.Contains("\"Id\": 1", created.Body);
            Assert.Contains("\"Name\": \"Stylo\"", (await client.Call("GET", "/Core/Items/1")).Body);
            Assert.Contains("Stylo", (await client.Call("GET", "/Core/Items/Search?name=Sty")).Body);
            // A name with no match gives an empty JSON array, not 404.
            Assert.Equal("[]", (await client.Call("GET", "/Core/Items/Search?name=Livre")).Body);
            // The Accept header selects XML for this request only, so the serializer is chosen per
            // request.
            var xml = await client.Call("GET", "/Core/Items/1", null, "Accept", "application/xml");
            Assert.Contains("<Name>Stylo</Name>", xml.Body);
            Assert.Equal(HttpStatusCode.NotFound, (await client.Call("GET", "/Core/Items/9")).Code);
        }

        [Fact]
        public async Task ArgumentErrorsNameTheParameter() {
            var client = TestServer.Start(m => m.AddAPIFromType("Test", "Test", typeof(Calc)));
            Assert.Equal("7", (await client.Call("GET", "/Test/5/Add?b=2")).Body);
            // A missing query argument and a value that cannot be converted to int both give 500,
            // with a message naming the parameter.
            var missing = await client.Call("GET", "/Test/5/Add");
            Assert.Equal(HttpStatusCode.InternalServerError, missing.Code);
            Assert.Contains("paramètre 'b' manquant", missing.Body);
            var wrong = await client.Call("GET", "/Test/x/Add?b=2");
            Assert.Contains("x n'est pas une valeur correcte pour le paramètre a", wrong.Body);
        }

        [Theory]
        [InlineData("Created", HttpStatusCode.Created, "\"créé\"")]
        [InlineData("Stream", HttpStatusCode.OK, "brut")]
        [InlineData("Nothing", HttpStatusCode.OK, "")]
        [InlineData("Later", HttpStatusCode.OK, "42")]
        [InlineData("Conflict", HttpStatusCode.Conflict, "conflit")]
        [InlineData("MissingFile", HttpStatusCode.NotFound, "lecture : absent")]
        [InlineData("Failure", HttpStatusCode.InternalServerError, "panne")]
        public async Task ResultKindsAndErrorCodes(string resource, HttpStatusCode code, string body) {
            var client = TestServer.Start(m => m.AddAPIFromType("Test", "Test", typeof(Calc)));
            // Each route is the method name without its Get prefix: GetCreated answers
            // /Test/Created.
            var result = await client.Call("GET", "/Test/" + resource);
            Assert.Equal(code, result.Code);
            Assert.Contains(body, result.Body);
        }

        [Fact]
        public async Task WrongVerbAndPreflight() {
            var client = TestServer.StartExample();
            // The resource exists but has no PUT, so the answer is 405, not 404.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.Call("PUT", "/Core/Items/1", "{}")).Code);
            // An OPTIONS request with an Origin header is a CORS preflight. The reply echoes that
            // origin and allows every method.
            var preflight = await client.Call("OPTIONS", "/Core/Items/1", null, "Origin", "http://localhost:3000");
            Assert.Equal(HttpStatusCode.OK, preflight.Code);
            Assert.Equal("http://localhost:3000", preflight.Response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("*", preflight.Response.Headers.GetValues("Access-Control-Allow-Methods").Single());
        }

        [Fact]
        public async Task ResolversSupplyInstanceAndArguments() {
            Tracked tracked = new Tracked();
            var client = TestServer.Start(m => {
                // Builds Injected only when that type is asked for and leaves every other
                // resolution as it was, so GetAPIInstance below still resolves HttpServer.
                m.ResolvePlugsInstance += args => args.InstanceResolved = args.AskingType == typeof(Injected) ? new Injected("fourni") : args.InstanceResolved;
                m.SetPlugsArgsResolver(typeof(Tracked), args => {
                    // Registers tracked for disposal after the call. The body, written during the
                    // call, still says ouvert, and Disposed is true afterwards.
                    args.DisposeAfterUse(tracked);
                    return tracked;
                });
                m.AddAPIFromType("Inj", "Inj", typeof(Injected));
                Assert.IsType<HttpServer>(m.GetAPIInstance(typeof(HttpServer)));
            });
            Assert.Equal("\"fourni ouvert\"", (await client.Call("GET", "/Inj/Name")).Body);
            Assert.True(tracked.Disposed);
        }

        [Fact]
        public async Task AutodetectNamesApiFromNamespace() {
            var client = TestServer.Start(m => m.AutodetectAPI("root"));
            // The namespace WebServiceCore.Tests contributes Tests, then the type name Calc
            // follows.
            Assert.Equal("42", (await client.Call("GET", "/root/Tests/Calc/Later")).Body);
        }

        [Fact]
        public async Task ImportedStaticMethodsAreServed() {
            var client = TestServer.Start(m => m.AddAPIFromType("Imp", "Imp", typeof(Importer)));
            Assert.Equal("\"pong\"", (await client.Call("GET", "/Imp/Ping")).Body);
        }

        [Fact]
        public async Task MethodWithoutVerbLeavesTypeUnregistered() {
            var client = TestServer.Start(m => m.AddAPIFromType("NoVerb", "NoVerb", typeof(NoVerb)));
            Assert.Equal(HttpStatusCode.NotFound, (await client.Call("GET", "/NoVerb/One")).Code);
        }
    }
}
