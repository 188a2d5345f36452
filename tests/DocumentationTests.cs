/*
 * Checks the documentation the manager publishes: the HTML and Markdown index under /api, per-API
 * pages and guide files, OpenAPI documents in three formats and the Swagger UI. Each OpenAPI
 * document is parsed back with the Microsoft.OpenApi reader, so a test fails on a parse error as
 * well as on a wrong path, parameter or schema. Reports and Report are fixtures for the split
 * between public and private documentation.
 */
using Microsoft.OpenApi;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.Readers;
using System.Net;
using System.Threading.Tasks;
using WebServiceCore.RestApi;
using Xunit;

namespace WebServiceCore.Tests {
    public class Report {
        /// <summary>
        /// Total is public, so the Report schema always shows it. Margin is private and is expected
        /// only when private documentation is generated.
        /// </summary>
        [RestApiFieldDoc(RestApiDocAccess.Public, "Total")]
        public int Total;
        [RestApiFieldDoc(RestApiDocAccess.Private, "Marge interne")]
        public int Margin;
    }

    public class Reports : IRestAPI {
        [RestApi]
        public Report GetReport() => new Report();

        /// <summary>
        /// Expected in the OpenAPI paths only when PublishDoc asks for private documentation.
        /// </summary>
        [RestApi(Intent = RestApiIntent.Private)]
        public int GetAudit() => 0;
    }

    public class DocumentationTests {
        /// <summary>
        /// Parses the text and asserts that there were no errors and that the declared version is
        /// the expected one: docv2.json must read as OpenAPI 2.0, while doc.json and doc.yml must
        /// read as 3.0.
        /// </summary>
        private static OpenApiDocument Read(string text, OpenApiSpecVersion version) {
            OpenApiDocument document = new OpenApiStringReader().Read(text, out OpenApiDiagnostic diagnostic);
            Assert.Empty(diagnostic.Errors);
            Assert.Equal(version, diagnostic.SpecificationVersion);
            return document;
        }

        [Fact]
        public async Task IndexListsApiWithSummary() {
            var client = TestServer.StartExample();
            var html = await client.Call("GET", "/api");
            // The index links each API to its page through the doc query parameter and shows the
            // API's summary.
            Assert.Contains("<a href=\"/api?doc=Core\">Core</a>", html.Body);
            Assert.Contains("Objets conservés en mémoire : création", html.Body);
            // format=md gives the same index as a Markdown table, with the name in bold.
            var md = await client.Call("GET", "/api?format=md");
            Assert.Contains("| **[Core](/api?doc=Core)** | Objets conservés en mémoire : création", md.Body);
        }

        [Fact]
        public async Task ApiPageHoldsGuideAndResources() {
            var client = TestServer.StartExample();
            var page = (await client.Call("GET", "/api?doc=Core&format=md")).Body;
            Assert.Contains("## Guide", page);
            // The API page links to its component guide Core.Security with the same doc query
            // parameter.
            Assert.Contains("(/api?doc=Core.Security)", page);
            Assert.Contains("| `/Core/Items/{id}` | Objets conservés en mémoire | ✔\uFE0F | | | ✔\uFE0F |", page);
            // Without format=md the page is HTML, and tables carry the class table.
            Assert.Contains("<table class=\"table\">", (await client.Call("GET", "/api?doc=Core")).Body);
        }

        [Fact]
        public async Task ComponentDocResourceAndMissingDoc() {
            var client = TestServer.StartExample();
            Assert.Contains("<code>x-api-token: jeton</code>", (await client.Call("GET", "/api?doc=Core.Security")).Body);
            // ressource= serves the guide's Markdown file as it is, typed text/markdown, while
            // doc= renders it to HTML.
            var file = await client.Call("GET", "/api?ressource=Core.Security.md");
            Assert.Equal("text/markdown", file.Response.Content.Headers.ContentType.MediaType);
            Assert.StartsWith("# Guide de l'identification", file.Body);
            // An unknown doc name gives 404 with introuvable in the body.
            var missing = await client.Call("GET", "/api?doc=Nothing");
            Assert.Equal(HttpStatusCode.NotFound, missing.Code);
            Assert.Contains("introuvable", missing.Body);
        }

        [Theory]
        [InlineData("doc.json", OpenApiSpecVersion.OpenApi3_0)]
        [InlineData("docv2.json", OpenApiSpecVersion.OpenApi2_0)]
        [InlineData("doc.yml", OpenApiSpecVersion.OpenApi3_0)]
        public async Task OpenApiDocumentsDescribeTheApi(string file, OpenApiSpecVersion version) {
            var client = TestServer.StartExample();
            OpenApiDocument document = Read((await client.Call("GET", "/api/Core/" + file)).Body, version);
            // Paths in the document are relative to the API: /Items/{id} here, while the call path
            // is /Core/Items/{id}.
            OpenApiPathItem item = document.Paths["/Items/{id}"];
            // Assert.Equal compares the key sequences in order, so Get must come before Delete.
            Assert.Equal(new[] { OperationType.Get, OperationType.Delete }, item.Operations.Keys);
            OpenApiParameter id = Assert.Single(item.Operations[OperationType.Get].Parameters);
            Assert.Equal(ParameterLocation.Path, id.In);
            Assert.True(id.Required);
            Assert.Equal("Identifiant de l'objet", id.Description);
            Assert.Empty(document.Paths["/Items/Token"].Operations[OperationType.Get].Parameters);
            // The first parameter of Search is documented as optional.
            Assert.False(document.Paths["/Items/Search"].Operations[OperationType.Get].Parameters[0].Required);
            Assert.NotNull(document.Paths["/Items/Item"].Operations[OperationType.Post].RequestBody);
            // The description set on the Item model's Name field appears in the component schema.
            Assert.Equal("Nom de l'objet", document.Components.Schemas["Item"].Properties["Name"].Description);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task PrivateDocOnlyWhenAsked(bool generatePrivateDoc) {
            var client = TestServer.Start(m => {
                m.AddAPIFromType("Rep", "Rep", typeof(Reports));
                // The second argument switches private documentation on. Both runs also check that
                // the public /Report path is present.
                m.PublishDoc("", generatePrivateDoc, "/api");
            });
            OpenApiDocument document = Read((await client.Call("GET", "/api/Rep/doc.json")).Body, OpenApiSpecVersion.OpenApi3_0);
            Assert.True(document.Paths.ContainsKey("/Report"));
            Assert.Equal(generatePrivateDoc, document.Paths.ContainsKey("/Audit"));
            Assert.Equal(generatePrivateDoc, document.Components.Schemas["Report"].Properties.ContainsKey("Margin"));
        }

        [Fact]
        public async Task SwaggerUiIsServed() {
            var client = TestServer.StartExample();
            var redirect = await client.Call("GET", "/api/Core");
            // /api/Core without a trailing slash is redirected. The relative src
            // swagger-ui-bundle.js in the page then resolves under /api/Core/. The client does not
            // follow redirects, so the 301 can be seen.
            Assert.Equal(HttpStatusCode.MovedPermanently, redirect.Code);
            Assert.Equal("/api/Core/", redirect.Response.Headers.Location.OriginalString);
            Assert.Contains("src=\"swagger-ui-bundle.js\"", (await client.Call("GET", "/api/Core/")).Body);
            Assert.Contains("SwaggerUIBundle", (await client.Call("GET", "/api/Core/swagger-ui-bundle.js")).Body);
            Assert.Equal(HttpStatusCode.OK, (await client.Call("GET", "/api/Core/swagger-ui.css")).Code);
        }
    }
}
