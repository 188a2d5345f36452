/*
 * Checks identification and rights. A caller sends x-api-key as id/secret to open a session, or
 * sends x-api-token with the token returned by Token; the tests check which calls answer 200, 401,
 * 403 or 501. TestSession and TestManager make any key id with secret s open a session holding the
 * Core API and Read on Items, except the ids refuse and other. StartTestManager serves the Example
 * Items type under Core/Items through TestManager.
 */
using EmbeddedHttpServer;
using EmbeddedHttpServer.Core;
using IOLicence.V2;
using RepGestionBase;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using TemplateObjet;
using WebServiceCore.RestApi;
using Xunit;

namespace WebServiceCore.Tests {
    /// <summary>
    /// Session de la clé "id/s" : "other" n'a pas l'API Core, "refuse" est refusée par son environnement
    /// </summary>
    public class TestSession : WebSession {
        public TestSession(string keyId) : base(keyId) {
            // The key id other gets only an API named Other, so the test expects its calls to Core
            // to be refused.
            _GrantedApi = new HashSet<string>() { keyId == "other" ? "Other" : "Core" };
            _RightsV2 = new Rights();
            // Read only: the test expects DELETE to need more, so reader/s gets 403 there.
            _RightsV2[Right.Items] = Permission.Read;
        }

        /// <summary>
        /// A non-null error refuses the environment. The test expects the key refuse/s to get 403.
        /// </summary>
        public override RestApiError CollectEnvironment(ProgressTraitment pgLoad, HttpRequest request) => EpId == "refuse" ? new RestApiError("Environnement refusé") : null;

        /// <summary>
        /// Only the secret s passes, so the test expects k/faux to be refused.
        /// </summary>
        public override bool CheckIdentity(string secret) => secret == "s";
    }

    public class TestManager : RestAPIManager {
        public TestManager(HttpServer httpServer) : base(httpServer, new ReplicationDaemon(), new ProgressTraitment("tests")) {
        }

        /// <summary>
        /// Opens a TestSession for any key id with status OK, without looking at sessionSecret.
        /// </summary>
        protected override RestApiResult<WebSession> OnSessionOpenRequired(HttpResponse lnk, string sessionUid, string sessionSecret) {
            return new RestApiResult<WebSession>(new TestSession(sessionUid), HttpStatusCode.OK);
        }
    }

    public class IdentificationTests {
        private static System.Net.Http.HttpClient StartTestManager() {
            return TestServer.Start(m => m.AddAPIFromType("Core", "Core/Items", typeof(Example.Core.Items)), s => new TestManager(s));
        }

        [Fact]
        public async Task KeyOpensSessionAndTokenIdentifies() {
            var client = TestServer.StartExample();
            var token = await client.Call("GET", "/Core/Items/Token", null, "x-api-key", "demo/secret");
            Assert.Equal(HttpStatusCode.OK, token.Code);
            // The token comes back as a JSON string. Trim removes its quotes before it is sent
            // back, and the token then identifies the same session.
            Assert.Equal(token.Body, (await client.Call("GET", "/Core/Items/Token", null, "x-api-token", token.Body.Trim('"'))).Body);
            // Sending the same key again returns the same token.
            Assert.Equal(token.Body, (await client.Call("GET", "/Core/Items/Token", null, "x-api-key", "demo/secret")).Body);
            await client.Call("POST", "/Core/Items/Item", "{\"Name\":\"Stylo\"}");
            Assert.Equal(HttpStatusCode.OK, (await client.Call("DELETE", "/Core/Items/1", null, "x-api-key", "demo/secret")).Code);
            Assert.Equal(HttpStatusCode.NotFound, (await client.Call("GET", "/Core/Items/1")).Code);
            // Any key other than demo/secret is refused in the Example program.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.Call("GET", "/Core/Items/Token", null, "x-api-key", "autre/secret")).Code);
        }

        [Fact]
        public async Task DefaultManagerAnswersNotImplementedForUnknownKey() {
            var client = TestServer.Start(m => m.AddAPIFromType("Core", "Core/Items", typeof(Example.Core.Items)));
            var result = await client.Call("GET", "/Core/Items/Search", null, "x-api-key", "id/secret");
            // The default manager is expected to answer 501 when a key has to open a session.
            Assert.Equal(HttpStatusCode.NotImplemented, result.Code);
            Assert.Contains("NotImplemented", result.Body);
        }

        [Theory]
        [InlineData("x-api-key", "k/faux")]
        [InlineData("x-api-key", "k")]
        [InlineData("x-api-token", "inconnu")]
        [InlineData("x-api-key", "refuse/s")]
        [InlineData("x-api-key", "other/s")]
        public async Task RefusedCallerGetsForbidden(string header, string value) {
            var client = StartTestManager();
            // This call proves that k/s works, so the 403 that follows comes only from the header
            // value under test.
            Assert.Equal(HttpStatusCode.OK, (await client.Call("GET", "/Core/Items/Search", null, "x-api-key", "k/s")).Code);
            Assert.Equal(HttpStatusCode.Forbidden, (await client.Call("GET", "/Core/Items/Search", null, header, value)).Code);
        }

        [Fact]
        public async Task RightsAndSessionParameterNeedIdentification() {
            var client = StartTestManager();
            // With no identification the answer is 401. An identified caller without enough rights
            // gets 403 instead.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.Call("DELETE", "/Core/Items/1")).Code);
            Assert.Equal(HttpStatusCode.Forbidden, (await client.Call("DELETE", "/Core/Items/1", null, "x-api-key", "reader/s")).Code);
            // Token also needs a session, so the anonymous call gets 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.Call("GET", "/Core/Items/Token")).Code);
            Assert.Equal(HttpStatusCode.OK, (await client.Call("GET", "/Core/Items/Token", null, "x-api-key", "reader/s")).Code);
        }
    }
}
