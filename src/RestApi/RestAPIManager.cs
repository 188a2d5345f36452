/*
 * Exposes the methods of classes implementing IRestAPI as HTTP routes on an embedded server, runs
 * them per request, and serves Markdown, HTML and OpenAPI documentation for them. Registration
 * (AddAPIFromType, AddAPIFromInstance, AutodetectAPI) reflects over methods carrying
 * RestApiAttribute and turns each into a RestApiResource with its verb, route and parameter
 * bindings. It then adds one server callback per path that picks the resource by request method.
 * ExecuteResourceAsync authenticates through the x-api-token or x-api-key header, checks granted
 * API names and rights, builds arguments from resolvers, body, query or path, invokes the method
 * and writes the result as JSON or XML. The _Documentation map filled during registration feeds
 * PublishDoc, so README summaries and per-API documentation routes exist only for APIs registered
 * before PublishDoc runs.
 */
using EmbeddedHttpServer;
using EmbeddedHttpServer.Constants;
using EmbeddedHttpServer.Core;
using EmbeddedHttpServer.Exceptions;
using EmbeddedHttpServer.Utils;
using IOLicence.V2;
using logger;
using LoadResources;
using Markdig;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.Writers;
using Newtonsoft.Json;
using RepGestionBase;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using TemplateObjet;
using WebServiceCore.API;

namespace WebServiceCore.RestApi {
    /// <summary>
    /// Uses the base manager's argument resolvers (SetPlugsArgsResolver,
    /// _ResolvePlugsArgsCallbacks) and instance hook (OnResolvePlugsInstance) to supply framework
    /// objects and API instances as method arguments, next to values parsed from the request.
    /// </summary>
    public class RestAPIManager : APIManager {

        /// <summary>
        /// Upper bound in mebibytes for a buffered request body: ExecuteResourceAsync multiplies it
        /// by 1024 * 1024, so 500 gives 524,288,000 bytes before a 413 is thrown. Bodies bound to a
        /// string or Stream parameter are not counted against it.
        /// </summary>
        public const long MAX_JSON_SIZE = 500;

        private HttpServer _HttpServer;
        /// <summary>
        /// Log operation named after apiName, used for registration and discovery errors; errors
        /// raised while a request runs go to that request's own log instead.
        /// </summary>
        private readonly ULog _Logs;
        /// <summary>
        /// Table of running treatments: each executed request registers its OwnedTraitment here and
        /// removes it in the finally block, and a refused registration is answered with 500.
        /// </summary>
        private readonly ProgressTraitment _ServerMainTraitment;
        /// <summary>
        /// Used to split the x-api-key header once, at the first '/', into an identifier part and a
        /// secret part.
        /// </summary>
        private readonly char[] _SessionSeparator = new[] { '/' };

        // Dictionnaire des instances que l'API a créé elle-même pour les utiliser lorsque c'est nécessaire
        private ConcurrentDictionary<Type, object> _SelfCreatedInstances = new ConcurrentDictionary<Type, object>();

        // Dictionnaire des méthodes à traiter
        private class RestApiLocator {
            /// <summary>
            /// Resources of one route path keyed by verb string such as "GET"; registering a second
            /// method for the same path and verb replaces the first one.
            /// </summary>
            public ConcurrentDictionary<string, RestApiResource> Actions = new ConcurrentDictionary<string, RestApiResource>();
        }

        // Liste des méthodes détectées
        private List<MethodInfo> _CollectedPlugsMethod = new List<MethodInfo>();

        /// <summary>
        /// Construit l'objet permettant l'identification des méthodes exposées par plug et leur invocation
        /// </summary>
        public RestAPIManager(HttpServer httpServer, ReplicationDaemon daemon, ProgressTraitment serverTraitment, string apiName = "rest-api") : base(daemon) {
            // Each resolver registered below is looked up by exact parameter type in
            // ExecuteResourceAsync, so an API method declaring a parameter of one of these types
            // receives the server, this manager, the response, its request or the request's
            // session instead of a value parsed from the request. Both the runtime type and
            // RestAPIManager are registered so methods typed against either resolve to this
            // object.
            _HttpServer = httpServer;
            _Logs = httpServer.Logs.CreateLogOperation(apiName);
            _ServerMainTraitment = serverTraitment;

            // Résoudre le serveur HTTP
            SetPlugsArgsResolver(typeof(HttpServer), (args) => args.HttpServer);

            // Résoudre le gestionnaire d'API (type réel)
            SetPlugsArgsResolver(GetType(), (args) => this);

            // Résoudre le gestionnaire d'API
            SetPlugsArgsResolver(typeof(RestAPIManager), (args) => this);

            // Résoudre la réponse HTTP
            SetPlugsArgsResolver(typeof(HttpResponse), (args) => args.HttpResponse);

            // Résoudre la requête HTTP
            SetPlugsArgsResolver(typeof(HttpRequest), (args) => args.HttpResponse.Request);

            // Résoudre la session
            SetPlugsArgsResolver(typeof(WebSession), (args) => args.HttpResponse.Request.Session as WebSession);
        }

        /// <summary>
        /// Hook reached when an x-api-key names an identifier with no open session; sessionUid and
        /// sessionSecret are the two halves of the key. A non-OK result is written to the response
        /// as is, while an OK result's session is registered and then checked against the secret. A
        /// null return leaves no session, which ends in 403. The base version returns a
        /// NotImplemented status result.
        /// </summary>
        protected virtual RestApiResult<WebSession> OnSessionOpenRequired(HttpResponse lnk, string sessionUid, string sessionSecret) {
            return (RestApiResult<WebSession>)new RestApiResult(HttpStatusCode.NotImplemented);
        }

        /// <summary>
        /// Ajoute les méthodes d'un type comme étant des API RESTfull accessibles depuis l'URL indiquée
        /// </summary>
        public void AddAPIFromType(
            string apiName,
            string apiPath,
            Type type)
        {
            // The instance comes from GetAPIInstance (event handler, cache, or newly created), and
            // every resource built from the type captures that single object for all its requests.
            AddAPIFromInstance(apiName, apiPath, GetAPIInstance(type));
        }

        /// <summary>
        /// Ajoute les méthodes d'un type comme étant des API RESTfull accessibles depuis l'URL indiquée
        /// </summary>
        public void AddAPIFromInstance(
            string apiName, 
            string apiPath, 
            object instance)
        {
            // Any exception from here on, including the not-an-API check and failures while
            // building a resource, is logged under this type's name and not rethrown. A non-class
            // instance, such as a struct, passes through without any effect.
            Type selfType = instance.GetType();
            try {
                if (selfType.IsClass) {
                    bool ok = false;
                    // Vérifier si c'est bien typé
                    foreach (Type t in selfType.GetInterfaces()) {
                        // GetInterfaces also lists interfaces implemented by base types and
                        // inherited interfaces, so a subclass of an API class qualifies as well.
                        ok |= t == typeof(IRestAPI);
                    }
                    // Non, erreur !
                    if (!ok) {
                        throw new LException("Le type {0} n'est pas une API", selfType.Name);
                    }

                    // Création des locateurs qui permettront de tout mettre ensemble...
                    Dictionary<string, RestApiLocator> locators = new Dictionary<string, RestApiLocator>();
                    // Keyed by declaring type name plus method name, so overloads sharing a name
                    // collapse into whichever one is enumerated last.
                    Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();

                    // Ajout automatique des API externes
                    foreach (var raia in selfType.GetCustomAttributes(typeof(RestApiImportAttribute), true)) {
                        foreach (var extMethodInfo in ((RestApiImportAttribute)raia).MethodsToImport) {
                            // Imported methods go in first; a key collides only when declaring
                            // type and name both match, in which case the entry from GetMethods
                            // below replaces the imported one.
                            methods[extMethodInfo.DeclaringType + "." + extMethodInfo.Name] = extMethodInfo;
                        }
                    }
                    // Et on compile avec les méthodes locales ce qui permet de redéfinir les paramètres
                    foreach (MethodInfo m in selfType.GetMethods()) {
                        // GetMethods returns public instance and static methods, inherited ones
                        // included; only those carrying RestApiAttribute become resources below.
                        methods[m.DeclaringType + "." + m.Name] = m;
                    }

                    // On peut commencer à compiler finalement
                    foreach (MethodInfo methodInfo in methods.Values) {
                        RestApiAttribute attr = methodInfo.GetCustomAttribute<RestApiAttribute>();
                        if (attr != null) {
                            // On crée la ressource
                            RestApiResource resource = CreateResourceFromMethod(apiName, apiPath, methodInfo, instance, attr);
                            if (resource != null) {
                                // On la prépare pour le chemin qu'elle représente
                                if (!locators.ContainsKey(resource.Path)) {
                                    locators.Add(resource.Path, new RestApiLocator());
                                }
                                // The route path is the grouping key, so methods of one type
                                // sharing a path become verbs of one server resource.
                                locators[resource.Path].Actions[resource.HttpMethod] = resource;
                                // Ajout de la méthode à la documentation
                                if (!_Documentation.ContainsKey(apiName)) {
                                    // Documentation is grouped by apiName, so several types
                                    // registered under the same name share one entry, one route
                                    // list and one set of assemblies searched for Markdown files.
                                    _Documentation.Add(apiName, new Documentation() { ApiName = apiName });
                                }
                                Documentation doc = _Documentation[apiName];
                                doc.Routes.Add(new Route() {
                                    Path = resource.Path,
                                    Method = methodInfo
                                });
                                // A HashSet, so repeated methods from one assembly store it once;
                                // FetchDocResource searches these assemblies.
                                doc.Assemblies.Add(selfType.Assembly);
                            }
                        }
                    }

                    // Enregistrement des ressources dans le serveur
                    Regex pathTemplateRemplacer = new Regex("/\\{([^/]+)\\}");
                    foreach (var resource in locators) {
                        // On transforme la route
                        string route = pathTemplateRemplacer.Replace(resource.Key, "/*");

                        // The closure captures this path's locator, so the verb is resolved per
                        // request: a registered verb runs ExecuteResourceAsync, an unregistered
                        // OPTIONS request gets only the CORS headers as a preflight answer, and
                        // any other verb raises HttpErrorException with 405.
                        _HttpServer.AddResource(new HttpResourceFromCallbackAsync(
                            route,
                            async (lnk) => {
                                // Trouver la bonne méthode d'API pour la méthode
                                if (resource.Value.Actions.TryGetValue(lnk.Request.Method, out RestApiResource resourceHandler)) {
                                    await ExecuteResourceAsync(lnk, resourceHandler).ConfigureAwait(false);
                                    return;
                                }

                                if (lnk.Request.Method == "OPTIONS") {
                                    HandleCORS(lnk);
                                    return;
                                }
                                throw new HttpErrorException(HttpStatusCode.MethodNotAllowed, string.Format("Cette API ne prend pas en charge la méthode {0}", lnk.Request.Method), true);
                            }
                        ));
                    }
                }
            }
            catch (Exception ex) {
                // The type name is logged with the exception, and registration of other types
                // continues.
                _Logs.Log(LogLevel.Error, "Impossible d'ajouter l'API de type {0}", ex, selfType.Name);
            }
        }

        /// <summary>
        /// Returns, in order of precedence, an instance supplied by an OnResolvePlugsInstance
        /// handler, one this manager created earlier for the type, or a new one made through
        /// Assembly.CreateInstance with the parameterless constructor. A handler-supplied instance
        /// is neither cached nor registered as a resolver, so the handler is asked again on the
        /// next call.
        /// </summary>
        public object GetAPIInstance(Type apiType) {
            // Recherche a fournir une instance du type
            var evt = new ResolvePlugsInstanceEventArgs(_HttpServer, apiType);
            OnResolvePlugsInstance(evt);
            object instance = evt.InstanceResolved;
            if (instance != null) {
                return instance;
            }
            // Instance self-created ?
            _SelfCreatedInstances.TryGetValue(apiType, out instance);
            if (instance != null) {
                return instance;
            }

            // Création de l'instance auto puis ajout au dictionnaire
            instance = apiType.Assembly.CreateInstance(apiType.FullName);
            if (instance == null) {
                throw new Exception(string.Format("Impossible de créer une instance du type demandé ({0})", apiType.FullName));
            }

            _SelfCreatedInstances.TryAdd(apiType, instance);
            // Registers the new object as the resolver value for its own type, so API methods
            // declaring a parameter of this type receive the same shared instance.
            SetPlugsArgsResolver(apiType, (args) => instance);
            return instance;
        }

        /// <summary>
        /// Découvre les API RESTfull exposées par le programme en cours d'exécution
        /// </summary>
        public void AutodetectAPI(string apiPath) {
            // Walks the assemblies already loaded in the current AppDomain; assemblies loaded
            // later are not scanned. Errors are logged per type and per assembly, so one failing
            // type or assembly does not stop discovery of the others.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies()) {
                try {
                    // GetTypes can throw, for instance ReflectionTypeLoadException when
                    // dependencies are missing; the outer handler then logs it and skips that
                    // whole assembly.
                    foreach (Type type in asm.GetTypes()) {
                        try {
                            if (type.IsClass) {
                                bool ok = false;

                                // Vérifier si c'est bien typé
                                foreach (Type t in type.GetInterfaces()) {
                                    ok |= t == typeof(IRestAPI);
                                }

                                // Sinon, ignorer !
                                if (ok) {
                                    // Nested types use '+' in FullName, turned into '.' here.
                                    // Example: "Root.Billing.Invoices" splits into three parts,
                                    // giving API name "Billing" and, with apiPath "api", route
                                    // prefix "api/Billing/Invoices"; the first namespace segment
                                    // is left out of the path.
                                    string[] classPath = type.FullName.Replace("+", ".").Split(new[] { '.' });
                                    // Types with fewer than three name segments, such as
                                    // "Root.Invoices", are not registered.
                                    if (classPath.Length > 2) {
                                        // Est-ce un plug potentiel ?
                                        string comPath = apiPath + (apiPath != "" ? "/" : "") + string.Join("/", classPath.Skip(1));
                                        AddAPIFromType(classPath[1], comPath, type);
                                    }
                                }
                            }
                        }
                        catch (Exception ex) {
                            _Logs.Log(LogLevel.Error, "Impossible d'ajouter le type {0}", ex, type.Name);
                        }
                    }
                }
                catch (Exception ex) {
                    // asm.GetName can itself fail for some assemblies, hence the fallback message
                    // without a name.
                    try {
                        _Logs.Log(LogLevel.Error, "Impossible de charger un assembly {0}", ex, asm.GetName().Name);
                    }
                    catch {
                        _Logs.Log(LogLevel.Error, "Impossible de charger un assembly !", ex);
                    }
                    // Rien, on continue
                }
            }
        }



        // De l'espace pour la documentation
        internal class Route {
            public string Path;
            public MethodInfo Method;
        };
        internal class Documentation {
            public string ApiName;
            /// <summary>
            /// Texte lu depuis l'assemblage
            /// </summary>
            public string README;
            /// <summary>
            /// Filled by AddAPIFromInstance with one entry per registered method; the index page
            /// lists an API only when this list is non-empty.
            /// </summary>
            public List<Route> Routes = new List<Route>();
            /// <summary>
            /// Assemblies of the registered types, searched by FetchDocResource for this API's
            /// embedded Markdown and other files.
            /// </summary>
            public HashSet<Assembly> Assemblies = new HashSet<Assembly>();
        }

        /// <summary>
        /// API name to documentation, written during registration and read by PublishDoc and by the
        /// documentation request callbacks.
        /// </summary>
        private Dictionary<string, Documentation> _Documentation = new Dictionary<string, Documentation>();

        /// <summary>
        /// The segment before the first '.' selects the API, whose assemblies are searched for a
        /// manifest resource equal to the name or containing "." + name; e.g. "Billing.README.md"
        /// matches "Root.Docs.Billing.README.md". The first match wins and its stream goes to the
        /// caller; an unknown API or no match returns null.
        /// </summary>
        private Stream FetchDocResource(string resourceName) {
            string[] splitResourceName = resourceName.Split(new[] { '.' });
            if (_Documentation.ContainsKey(splitResourceName[0])) {
                string partialResourceName = "." + resourceName;
                foreach (var asm in _Documentation[splitResourceName[0]].Assemblies) {
                    foreach (var res in asm.GetManifestResourceNames()) {
                        if (res == resourceName || res.Contains(partialResourceName)) {
                            return asm.GetManifestResourceStream(res);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first non-blank line of the resource, used as the one-line summary in
        /// listings and on the API page, or "" when the resource is missing or holds only blank
        /// lines.
        /// </summary>
        private string FetchSummaryDocResource(string resourceName) {
            Stream stream = FetchDocResource(resourceName);
            if (stream != null) {
                using (StreamReader docTxt = new StreamReader(stream)) {
                    while (!docTxt.EndOfStream) {
                        string line = docTxt.ReadLine();
                        if (line != null && line.Trim() != "") {
                            return line;
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Loads the HTML template embedded in this assembly and fills its {{apiTitle}},
        /// {{version}}, {{documentTitle}} and {{outlet}} placeholders; StringBuilder.Replace
        /// changes every occurrence. The outlet receives the Markdown converted by Markdig.
        /// </summary>
        private async Task<string> BuildDocFromMD(string apiTitle, string documentTitle, string resource) {
            StringBuilder documentation = new StringBuilder();
            //  Lecture du header du fichier
            using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("WebServiceCore.RestApi.Resources.doc.html"))) {
                documentation.Append(await reader.ReadToEndAsync());
            }
            documentation.Replace("{{apiTitle}}", apiTitle);
            documentation.Replace("{{version}}", LoadPack.ProductVersion.ToString());
            documentation.Replace("{{documentTitle}}", documentTitle);

            // The pipeline adds Bootstrap classes, emoji shortcodes and the advanced extensions,
            // and is rebuilt on each call.
            MarkdownPipeline md = new MarkdownPipelineBuilder().UseBootstrap().UseEmojiAndSmiley(true).UseAdvancedExtensions().Build();
            documentation.Replace("{{outlet}}", Markdown.ToHtml(resource, md));

            return documentation.ToString();
        }

        /// <summary>
        /// README summaries are read now and per-API pages are only added for names already in
        /// _Documentation, while the index callback below reads _Documentation on each request.
        /// docPath defaults to apiPath.
        /// </summary>
        public void PublishDoc(string apiPath, bool generatePrivateDoc, string docPath = null) {
            if (docPath == null) {
                docPath = apiPath;
            }
            foreach (var kv in _Documentation) {
                // Caches the first non-blank line of "<api>.README.md" as the summary shown in the
                // index table and at the top of the API page.
                kv.Value.README = FetchSummaryDocResource(kv.Key + ".README.md");
            }
            _HttpServer.AddResource(new HttpResourceFromManifest("/api/doc.css", "WebServiceCore.RestApi.Resources.doc.css", cachePolicy: HttpZipTransferPolicy.Never));

            // Générer une documentation de base si pas de paramètres
            _HttpServer.AddResource(new HttpResourceFromCallbackAsync(
                docPath,
                async (HttpResponse lnk) => {
                    // apiName becomes the page title: "Index" unless a known API is requested
                    // through ?doc=.
                    string apiName = "Index";
                    StringBuilder apiDocBuilder = new StringBuilder();
                    // ?ressource=Api.file.ext streams an embedded file of that API unchanged, with
                    // the content type taken from the last dot segment, e.g. "Billing.diagram.png"
                    // uses "png". When nothing is found, handling falls through to ?doc= and the
                    // index.
                    if (lnk.Request.QueryData["ressource"] != null) {
                        string resource = lnk.Request.QueryData["ressource"];
                        string[] resourceInfo = resource.Split(new[] { '.' });
                        if (_Documentation.ContainsKey(resourceInfo[0])) {
                            Stream stream = FetchDocResource(resource);
                            if (stream != null) {
                                lnk.ConfigureResponseStream(stream, HttpResource.GetContentTypeFromFileExtension(resourceInfo[resourceInfo.Length - 1]), HttpStatusCode.OK, false);
                                return;
                            }
                        }
                    }
                    // ?doc=Api shows that API's page and ?doc=Api.Part shows the embedded
                    // "Api.Part.md". An unknown API or a missing part file leaves the builder
                    // empty, which becomes the 404 page below.
                    if (lnk.Request.QueryData["doc"] != null) {
                        string docPart = lnk.Request.QueryData["doc"];
                        string[] docPartInfo = docPart.Split(new[] { '.' });

                        if (_Documentation.ContainsKey(docPartInfo[0])) {
                            apiName = docPartInfo[0];
                            // Affiche une API
                            if (apiName == docPart) {
                                // Documentation principale d'une API
                                apiDocBuilder.AppendLine("# API " + apiName);
                                // Summary line computed in PublishDoc, followed by links to the
                                // OpenAPI interface of this API and to the index.
                                apiDocBuilder.AppendLine(_Documentation[apiName].README);
                                apiDocBuilder.AppendLine();
                                apiDocBuilder.AppendLine("Une interface ainsi que la documentation technique au format *OpenAPI* est mise à votre disposition ici : ");
                                apiDocBuilder.AppendLine(string.Format("[/api/{0}](/api/{0})", apiName));
                                apiDocBuilder.AppendLine();
                                apiDocBuilder.AppendLine("[Voir la liste des API disponibles](/api).");
                                apiDocBuilder.AppendLine();
                                // Appends the rest of the README after the summary paragraph.
                                Stream stream = FetchDocResource(docPart + ".README.md");
                                if (stream != null) {
                                    using (StreamReader docTxt = new StreamReader(stream)) {
                                        // passedFirst is 0 before any text, 1 inside the first
                                        // paragraph and 2 after the blank line ending it; only
                                        // lines after that are copied. Trace: lines "Summary",
                                        // "more", "", "Body" give 1, 1, 2, then append only
                                        // "Body", so the whole first paragraph and its closing
                                        // blank line are left out.
                                        int passedFirst = 0;
                                        while (!docTxt.EndOfStream) {
                                            string txt = docTxt.ReadLine();
                                            if (passedFirst > 1) {
                                                apiDocBuilder.AppendLine(txt);
                                            }
                                            else if (txt.Trim() != "") {
                                                passedFirst = 1;
                                            }
                                            else if (passedFirst > 0) {
                                                passedFirst++;
                                            }
                                        }
                                    }
                                }
                                // Texte réservé à l'identification
                                apiDocBuilder.AppendLine("## Identification et sécurité");
                                // Fixed text linking to the security guide page served through
                                // ?doc=Core.Security.
                                apiDocBuilder.AppendLine("Pour connaître les modalités de connexion aux API et en savoir plus sur la sécurité générale requis par le système, vous pouvez consulter");
                                apiDocBuilder.AppendLine("le [guide de l'identification](/api?doc=Core.Security).");
                                apiDocBuilder.AppendLine();

                                // Calcul des endpoints
                                var doc = new OpenAPIAutoBuilder(lnk.Request, this, true).BuildDocumentation("/api", _Documentation[apiName]);

                                // Et on documente un peu
                                apiDocBuilder.AppendLine();
                                apiDocBuilder.AppendLine("## Liste des resources");
                                apiDocBuilder.AppendLine("Le tableau ci-dessous liste les ressources exposées. Pour une description approfondie des formats d'appel, des paramètres et des données, consultez ");
                                apiDocBuilder.AppendLine(string.Format("la [documentation *OpenApi* mise à disposition](/api/{0}).", apiName));
                                apiDocBuilder.AppendLine();
                                // Builds a Markdown table of resources from the OpenAPI document
                                // computed above for this API.
                                apiDocBuilder.AppendLine("| Chemin | Resource | GET | POST | PUT | DELETE |");
                                apiDocBuilder.AppendLine("| :------| :------- | :-: | :--: | :-: | :----: |");
                                // Path to (description, verbs), one table row per OpenAPI path;
                                // only GET, POST, PUT and DELETE have columns, so PATCH operations
                                // are not shown.
                                var resources = new Dictionary<string, Tuple<string, HashSet<OperationType>>>();
                                foreach (var path in doc.Paths) {
                                    if (!resources.ContainsKey(path.Key)) {
                                        resources.Add(path.Key, new Tuple<string, HashSet<OperationType>>(path.Value.Description, new HashSet<OperationType>()));
                                    }
                                    foreach (var op in path.Value.Operations) {
                                        resources[path.Key].Item2.Add(op.Key);
                                    }
                                }
                                foreach (var r in resources) {
                                    apiDocBuilder.Append("| `");
                                    apiDocBuilder.Append(r.Key);
                                    apiDocBuilder.Append("` | ");
                                    apiDocBuilder.Append(r.Value.Item1);
                                    apiDocBuilder.Append(" |");
                                    var operations = r.Value.Item2;
                                    apiDocBuilder.Append(operations.Contains(OperationType.Get) ? " ✔\uFE0F |" : " |");
                                    apiDocBuilder.Append(operations.Contains(OperationType.Post) ? " ✔\uFE0F |" : " |");
                                    apiDocBuilder.Append(operations.Contains(OperationType.Put) ? " ✔\uFE0F |" : " |");
                                    apiDocBuilder.Append(operations.Contains(OperationType.Delete) ? " ✔\uFE0F |" : " |");
                                    apiDocBuilder.AppendLine();
                                }
                            }
                            else {
                                // Documentation d'un composant du modèle
                                Stream stream = FetchDocResource(docPart + ".md");
                                if (stream != null) {
                                    using (StreamReader docTxt = new StreamReader(stream)) {
                                        apiDocBuilder.AppendLine(await docTxt.ReadToEndAsync());
                                    }
                                }
                            }
                        }
                    }
                    else {
                        // Index page: the embedded README template's {{outlet}} is replaced by a
                        // two-column table of the APIs having at least one route, sorted by name,
                        // each linking to ?doc=<name> next to its summary.
                        using (StreamReader docTxt = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("WebServiceCore.RestApi.Resources.README.md"))) {
                            apiDocBuilder.Append(await docTxt.ReadToEndAsync());

                            StringBuilder list = new StringBuilder();
                            List<string> sortedApi = new List<string>();
                            foreach (var doc in _Documentation) {
                                if (doc.Value.Routes.Count > 0) {
                                    sortedApi.Add(doc.Key);
                                }
                            }
                            sortedApi.Sort();

                            list.AppendLine("|  |  |");
                            list.AppendLine("| :-- | :---------- |");
                            foreach (var doc in sortedApi) {
                                list.Append("| **");
                                list.Append(string.Format("[{0}](/api?doc={0})", doc));
                                list.Append("** | ");
                                list.Append(_Documentation[doc].README);
                                list.AppendLine(" |");
                            }
                            apiDocBuilder.Replace("{{outlet}}", list.ToString());
                        }
                    }
                    // 404 ?
                    HttpStatusCode responseCode = HttpStatusCode.OK;
                    // Empty output happens on the ?doc= path when the API or part file is unknown,
                    // or when a part file is empty; the index and API pages append text first.
                    if (apiDocBuilder.Length == 0) {
                        apiDocBuilder.AppendLine("La documentation que vous cherchez est introuvable.");
                        apiDocBuilder.AppendLine();
                        apiDocBuilder.AppendLine("[Retour à l'index](/api)");
                        responseCode = HttpStatusCode.NotFound;
                    }

                    // Conversion en Markdown
                    if (lnk.Request.QueryData["format"] == "md") {
                        // ?format=md returns the raw Markdown with the same status; otherwise it
                        // is rendered into the HTML template with apiName as document title.
                        lnk.ConfigureResponseString(apiDocBuilder, "text/markdown; charset=utf-8", responseCode);
                    }
                    else {
                        lnk.ConfigureResponseString(await BuildDocFromMD("API Polaris", apiName, apiDocBuilder.ToString()), "text/html; charset=utf-8", responseCode);
                    }
                }
            ));

            // Documentation des modules par API
            foreach (var apiKV in _Documentation) {
                // Registers each API's Swagger UI and OpenAPI files under docPath/<api>,
                // describing routes rooted at apiPath/<api>.
                PublishDoc(apiKV.Key, apiPath + "/" + apiKV.Key, docPath + "/" + apiKV.Key, generatePrivateDoc);
            }
        }

        /// <summary>
        /// Adds docPath redirecting to docPath/, which serves the embedded UI index page, then the
        /// UI's static files and three generated descriptions: docv2.json (OpenAPI 2 JSON),
        /// doc.json (OpenAPI 3 JSON) and doc.yml (OpenAPI 3 YAML). An unknown docName throws
        /// KeyNotFoundException at this first line.
        /// </summary>
        public void PublishDoc(string docName, string apiPath, string docPath, bool generatePrivateDoc) {
            var doc = _Documentation[docName];
            _HttpServer.AddResource(new HttpResourceRedirection(docPath, docPath + "/", true));
            _HttpServer.AddResource(new HttpResourceFromManifest(docPath + "/", "WebServiceCore.RestApi.Resources.index.html", cachePolicy: HttpZipTransferPolicy.Never));
            foreach (var resource in new[] { "index.html", "swagger-ui.css", "swagger-ui.js", "swagger-ui-bundle.js", "swagger-ui-standalone-preset.js" }) {
                _HttpServer.AddResource(new HttpResourceFromManifest(docPath + "/" + resource, "WebServiceCore.RestApi.Resources." + resource, cachePolicy: HttpZipTransferPolicy.Never));
            }

            _HttpServer.AddResource(new HttpResourceFromCallback(docPath + "/docv2.json", lnk => {
                var hosts = new List<string>();
                if (!lnk.Request.IsSSL) {
                    hosts.Add("http://" + lnk.Request.URI.Host + ":" + lnk.Request.URI.Port);
                }
                hosts.Add("https://" + lnk.Request.URI.Host + ":" + lnk.GetSSLPort());
                var openApi = BuildOADoc(lnk.Request, "Polaris " + docName, apiPath, hosts, doc, generatePrivateDoc);
                using (StreamWriter docTxt = new StreamWriter(lnk.ConfigureResponseStream("application/json; charset=utf-8", HttpStatusCode.OK, 10))) {
                    // Serialized as OpenAPI 2 here, while the two endpoints below write OpenAPI 3
                    // as JSON and as YAML.
                    openApi.SerializeAsV2(new OpenApiJsonWriter(docTxt));
                }
            }));

            _HttpServer.AddResource(new HttpResourceFromCallback(docPath + "/doc.json", lnk => {
                var hosts = new List<string>();
                if (!lnk.Request.IsSSL) {
                    hosts.Add("http://" + lnk.Request.URI.Host + ":" + lnk.Request.URI.Port);
                }
                hosts.Add("https://" + lnk.Request.URI.Host + ":" + lnk.GetSSLPort());
                var openApi = BuildOADoc(lnk.Request, "Polaris " + docName, apiPath, hosts, doc, generatePrivateDoc);
                using (StreamWriter docTxt = new StreamWriter(lnk.ConfigureResponseStream("application/json; charset=utf-8", HttpStatusCode.OK, 10))) {
                    openApi.SerializeAsV3(new OpenApiJsonWriter(docTxt));
                }
            }));

            _HttpServer.AddResource(new HttpResourceFromCallback(docPath + "/doc.yml", lnk => {
                var hosts = new List<string>();
                if (!lnk.Request.IsSSL) {
                    hosts.Add("http://" + lnk.Request.URI.Host + ":" + lnk.Request.URI.Port);
                }
                hosts.Add("https://" + lnk.Request.URI.Host + ":" + lnk.GetSSLPort());
                var openApi = BuildOADoc(lnk.Request, "Polaris " + docName, apiPath, hosts, doc, generatePrivateDoc);
                using (StreamWriter docTxt = new StreamWriter(lnk.ConfigureResponseStream("application/x-yaml", HttpStatusCode.OK, 10))) {
                    openApi.SerializeAsV3(new OpenApiYamlWriter(docTxt));
                }
            }));
        }

        /// <summary>
        /// Builds the document from the API's recorded routes through OpenAPIAutoBuilder, passing
        /// generatePrivateDoc through, then adds one server entry per host as host + basePath and
        /// sets the title.
        /// </summary>
        private OpenApiDocument BuildOADoc(HttpRequest request, string apiTitle, string basePath, IEnumerable<string> hosts, Documentation doc, bool generatePrivateDoc) {
            OpenAPIAutoBuilder builder = new OpenAPIAutoBuilder(request, this, generatePrivateDoc);
            var openapi = builder.BuildDocumentation(basePath, doc);
            foreach (var host in hosts) {
                openapi.Servers.Add(new OpenApiServer() { Url = host + basePath });
            }
            openapi.Info.Title = apiTitle;
            return openapi;
        }

        /// <summary>
        /// CORS headers are added only when the client connects from a loopback address: the
        /// request's Origin is echoed, or "*" when absent, all headers and methods are allowed and
        /// preflight answers may be cached for 3600 seconds. For any other address no header is
        /// set.
        /// </summary>
        private void HandleCORS(HttpResponse lnk) {
            if (IPAddress.IsLoopback(lnk.Request.RemoteEndpoint.Address)) {
                if (lnk.Request.Origin != null && lnk.Request.Origin != "") {
                    lnk.SetHeader("Access-Control-Allow-Origin", lnk.Request.Origin);
                }
                else {
                    lnk.SetHeader("Access-Control-Allow-Origin", "*");
                }
                lnk.SetHeader("Access-Control-Allow-Headers", "*");
                lnk.SetHeader("Access-Control-Allow-Methods", "*");
                lnk.SetHeader("Access-Control-Max-Age", "3600");
            }
        }

        /// <summary>
        /// Writes resultToSerialize with the given status. XML uses the value's runtime type, or
        /// RestApiError when the value is null; JSON uses Newtonsoft with ISO 8601 dates and
        /// indented output. Any other ReturnDataCoding throws NotSupportedException.
        /// </summary>
        private void ConfigureResponse(HttpResponse response, HttpStatusCode responseCode, ReturnDataCoding dataEncoding, object resultToSerialize) {
            switch (dataEncoding) {
                case ReturnDataCoding.XML: {
                        // On renvoie du XML
                        using (Stream responseStream = response.ConfigureResponseStream("text/xml; charset=utf-8", responseCode)) {
                            new System.Xml.Serialization.XmlSerializer(resultToSerialize?.GetType() ?? typeof(RestApiError)).Serialize(responseStream, resultToSerialize);
                        }
                    }
                    break;
                case ReturnDataCoding.JSON: {
                        // On renvoie du JSON
                        using (Stream responseStream = response.ConfigureResponseStream("application/json; charset=utf-8", responseCode)) {
                            // Etonnant mais la désérialisation par défaut de JSon inclue des variables champs auto-générées par des types Anonymous par exemple, il faut que l'on fasse gaffe
                            using (StreamWriter sW = new StreamWriter(responseStream)) {
                                new JsonSerializer() {
                                    DateFormatHandling = DateFormatHandling.IsoDateFormat,
                                    Formatting = Formatting.Indented
                                }.Serialize(sW, resultToSerialize);
                            }
                        }
                    }
                    break;
                default:
                    throw new NotSupportedException(string.Format("{0} n'est pas un format d'encodage de réponse pris en charge", dataEncoding));
            }
        }




        /// <summary>
        /// Exécute une requête HTTP pour une méthode 
        /// </summary>
        private async Task ExecuteResourceAsync(
            HttpResponse lnk,
            RestApiResource resource)
        {
            // Runs before any check, so error answers to loopback clients carry the CORS headers
            // too.
            HandleCORS(lnk);
            // Param par défaut
            ReturnDataCoding returnEncoding = ReturnDataCoding.JSON;
            if (lnk.Request.Accept == "application/xml") {
                returnEncoding = ReturnDataCoding.XML;
            }

            // Check received method
            if (resource.HttpMethod != lnk.Request.Method) {
                // The calling callback picks the resource by request method, so this normally
                // passes; a mismatch is answered with 405 naming the resource's verb.
                ConfigureResponse(lnk, HttpStatusCode.MethodNotAllowed, returnEncoding, new RestApiError(string.Format("Cette API ne prend pas en charge la méthode {0}", resource.HttpMethod)));
                return;
            }

            // OK on y va
            using (OwnedTraitment pgTraitment = new OwnedTraitment(lnk.Request)) {
                // Register in the big table
                if (!_ServerMainTraitment.Register(pgTraitment)) {
                    // A refused registration means the treatment is already present in the table;
                    // the request is answered with 500 instead of running.
                    lnk.Request.Logs.Log(LogLevel.Fatal, "Erreur à l'exécution de l'API {0} : traitement {1} déjà existant !", lnk.Request.URI.AbsolutePath, pgTraitment.ToString());
                    ConfigureResponse(lnk, HttpStatusCode.InternalServerError, returnEncoding, new RestApiError(LoadPack.StringFormat("Traitement {0} déjà existant !", pgTraitment.ToString())));
                    return;
                }
                // Three arrays indexed like resource.Params: whether finally disposes the value,
                // the resolver's clean-up callback, and the argument itself. Slots not yet filled
                // when a return or an exception happens stay false or null and are skipped.
                bool[] argsDispose = new bool[resource.Params.Length];
                var cleanupCallbacks = new ResolvePlugsArgsArgs.CleanUpArgHandler[resource.Params.Length];
                object[] argsValue = new object[resource.Params.Length];
                try {
                    // Check session ID
                    WebSession currentOpenedSession = null;
                    // x-api-token carries a session id; an unknown id is refused with 403, and
                    // CollectEnvironment can still refuse the session for this request with its
                    // own error.
                    string apiToken = lnk.Request.Headers["x-api-token"];
                    if (apiToken != null) {
                        currentOpenedSession = _HttpServer.SessionsManager.FetchById(apiToken) as WebSession;
                        if (currentOpenedSession == null) {
                            ConfigureResponse(lnk, HttpStatusCode.Forbidden, returnEncoding, new RestApiError("Jeton non valide"));
                            return;
                        }
                        // Cet appel vérifie la correspondance entre l'API cible et l'URL accédée
                        RestApiError denied = currentOpenedSession.CollectEnvironment(pgTraitment, lnk.Request);
                        if (denied != null) {
                            ConfigureResponse(lnk, HttpStatusCode.Forbidden, returnEncoding, denied);
                            return;
                        }
                    }

                    // Check API key
                    string apiKey = lnk.Request.Headers["x-api-key"];
                    // x-api-key has the form "<id>/<secret>", split at the first '/' only, so the
                    // secret may contain '/'. When both headers are sent and the key has two
                    // parts, the key's session replaces the token's.
                    if (apiKey != null) {
                        string[] splitKey = apiKey.Split(_SessionSeparator, 2);
                        // Identifiant par clé API
                        if (splitKey.Length == 2) {
                            currentOpenedSession = _HttpServer.SessionsManager.FetchByEpId(splitKey[0]) as WebSession;
                            if (currentOpenedSession == null) {
                                // No open session for the id: the overridable hook may open one; a
                                // non-OK result ends the request with that result, and an OK
                                // result's session is registered with the sessions manager.
                                var response = OnSessionOpenRequired(lnk, splitKey[0], splitKey[1]);
                                if (response != null) {
                                    if (response.ResponseCode != HttpStatusCode.OK) {
                                        response.ConfigureResponse(lnk);
                                        return;
                                    }
                                    currentOpenedSession = response.Result;
                                    if (currentOpenedSession != null) {
                                        _HttpServer.SessionsManager.RegisterSession(currentOpenedSession);
                                    }
                                }
                            }
                        }
                        // Cet appel vérifie la correspondance entre l'API cible et l'URL accédée
                        if (currentOpenedSession != null) {
                            RestApiError denied = currentOpenedSession.CollectEnvironment(pgTraitment, lnk.Request);
                            if (denied != null) {
                                ConfigureResponse(lnk, HttpStatusCode.Forbidden, returnEncoding, denied);
                                return;
                            }
                        }
                        // A key with two parts passes only with a session whose CheckIdentity
                        // accepts the secret part; with no session the answer is 403.
                        if (currentOpenedSession == null || !currentOpenedSession.CheckIdentity(splitKey[1])) {
                            ConfigureResponse(lnk, HttpStatusCode.Forbidden, returnEncoding, new RestApiError("Clé API non valide"));
                            return;
                        }
                    }
                    // Remise à jour de la session ainsi que de l'autre référence
                    lnk.Request.ReinitSession(currentOpenedSession);

                    // Check security permissions on API and method
                    // Anonymous calls pass this check; only an identified session is limited to
                    // its granted API names.
                    if (currentOpenedSession != null && !currentOpenedSession.GrantedApi.Contains(resource.ApiName)) {
                        ConfigureResponse(lnk, HttpStatusCode.Forbidden, returnEncoding, new RestApiError(string.Format("Accès non autorisé à l'API {0}", resource.ApiName)));
                        return;
                    }

                    // NeededRights is null when the method has no RestApiRightAttribute, leaving
                    // it open to anonymous callers; otherwise an identified session is required
                    // (401) and its RightsV2 must contain all needed rights (403 otherwise).
                    if (resource.NeededRights != null) {
                        if (currentOpenedSession == null) {
                            ConfigureResponse(lnk, HttpStatusCode.Unauthorized, returnEncoding, new RestApiError("Vous devez vous identifier pour avoir accès à cette ressource."));
                            return;
                        }
                        Rights currentRights = currentOpenedSession.RightsV2;
                        if (currentRights == null || !currentRights.ContainsAll(resource.NeededRights)) {
                            ConfigureResponse(lnk, HttpStatusCode.Forbidden, returnEncoding, new RestApiError("Vous ne disposez pas des autorisations suffisantes pour accéder à cette ressource"));
                            return;
                        }
                    }

                    // Préparation du formateur JSON
                    JsonSerializer jsonSerializer = new JsonSerializer();
                    // Used only to parse arguments; responses are serialized by ConfigureResponse
                    // with its own serializer.
                    jsonSerializer.DateFormatHandling = DateFormatHandling.IsoDateFormat;
                    jsonSerializer.DefaultValueHandling = DefaultValueHandling.Include;

                    // Construction des paramètres d'appel
                    int argsIndex = 0;
                    // Arguments are built in declaration order so argsIndex matches both the
                    // parameter position for Invoke and the three bookkeeping arrays.
                    foreach (RestApiParamInfo arg in resource.Params) {
                        ResolvePlugsArgsCallback callback = null;
                        // Non-primitive types with a registered resolver, such as the server, this
                        // manager, the request, the response, the session or a self-created API
                        // instance, are supplied by the callback instead of being parsed.
                        if (!arg.ParamInfo.ParameterType.IsPrimitive && _ResolvePlugsArgsCallbacks.TryGetValue(arg.ParamInfo.ParameterType, out callback)) {
                            // On délègue la résolution du paramètre
                            var resolvePlugsArgsArgs = new ResolvePlugsArgsArgs(lnk, pgTraitment, arg.ParamInfo);
                            object resolvedValue = callback(resolvePlugsArgsArgs);
                            // Cas spécial => si c'est une session, il nous la faut et on ne peut pas continuer
                            if (arg.ParamInfo.ParameterType.IsSubclassOf(typeof(HttpSession)) && resolvedValue == null) {
                                ConfigureResponse(lnk, HttpStatusCode.Unauthorized, returnEncoding, new RestApiError("Vous devez vous identifier pour avoir accès à cette ressource."));
                                return;
                            }
                            argsValue[argsIndex] = resolvedValue;
                            // Resolved values belong to their provider: they are not disposed
                            // here, and only their optional clean-up callback runs in finally.
                            argsDispose[argsIndex] = false;
                            cleanupCallbacks[argsIndex] = resolvePlugsArgsArgs.CleanUpCallback;
                        }
                        else {
                            // Parsed values, including the request body stream handed to a Stream
                            // parameter, are disposed after the call when they implement
                            // IDisposable.
                            argsDispose[argsIndex] = true;
                            string[] pathParts = lnk.Request.URI.AbsolutePath.Split(new[] { '/' });
                            // On récupère la donnée
                            if (arg.ParamLocation == RestApiParamInfo.ParameterLocation.Body) {
                                if (arg.ParamInfo.ParameterType == typeof(string)) {
                                    // A string parameter receives the whole body with no size
                                    // limit.
                                    using (StreamReader reader = new StreamReader(lnk.Request.RequestBodyStream)) {
                                        argsValue[argsIndex] = await reader.ReadToEndAsync();
                                    }
                                }
                                else if (typeof(Stream).IsAssignableFrom(arg.ParamInfo.ParameterType)) {
                                    // The method receives the live body stream and reads it
                                    // itself; it is disposed in finally.
                                    argsValue[argsIndex] = lnk.Request.RequestBodyStream;
                                }
                                else {
                                    using (MemoryStream inMemory = new MemoryStream()) {
                                        // Taille en octets maximale à prendre en compte, on le fait parce qu'on a pas de sécurité configurée dans l'arborescence
                                        const long hardLimit = MAX_JSON_SIZE * 1024 * 1024;
                                        // Copies in 32,768-byte chunks (4 * 8192) and aborts with
                                        // 413 once the running total exceeds hardLimit, 500 * 1024
                                        // * 1024 = 524,288,000 bytes; the total is checked after
                                        // each write, so up to one chunk past the limit is
                                        // buffered first.
                                        byte[] copyBuffer = new byte[4 * 8192];
                                        int bRead = 0;
                                        long total = 0;
                                        do {
                                            bRead = await lnk.Request.RequestBodyStream.ReadAsync(copyBuffer, 0, copyBuffer.Length);
                                            if (bRead > 0) {
                                                await inMemory.WriteAsync(copyBuffer, 0, bRead);
                                                total += bRead;
                                                if (total > hardLimit) {
                                                    throw new HttpErrorException(HttpStatusCode.RequestEntityTooLarge, "La taille des données soumises dépasse la capacité du serveur", false);
                                                }
                                            }
                                        } while (bRead > 0);
                                        // Rewinds the buffer so the deserializer reads from its
                                        // start.
                                        inMemory.Seek(0, SeekOrigin.Begin);
                                        // A Content-Type starting with application/xml, compared
                                        // in lower case, selects XmlSerializer for the parameter
                                        // type; anything else, a missing Content-Type included, is
                                        // read as JSON.
                                        if (lnk.Request.ContentType != null && lnk.Request.ContentType.ToLower().StartsWith("application/xml")) {
                                            // XML
                                            argsValue[argsIndex] = new System.Xml.Serialization.XmlSerializer(arg.ParamInfo.ParameterType).Deserialize(inMemory);
                                        }
                                        else {
                                            // Par défaut, on prend du JSon
                                            argsValue[argsIndex] = jsonSerializer.Deserialize(new JsonTextReader(new StreamReader(inMemory)), arg.ParamInfo.ParameterType);
                                        }
                                    }
                                }
                                // A null result, e.g. a JSON null or an empty body, falls back to
                                // the parameter default. ParameterInfo.DefaultValue is
                                // DBNull.Value when no default is declared, whose type differs
                                // from the parameter type, so a required parameter throws
                                // "manquant"; a declared default of null or of exactly the
                                // parameter type is used.
                                if (argsValue[argsIndex] == null) {
                                    if (arg.ParamInfo.DefaultValue == null || arg.ParamInfo.DefaultValue.GetType() == arg.ParamInfo.ParameterType) {
                                        argsValue[argsIndex] = arg.ParamInfo.DefaultValue;
                                    }
                                    else {
                                        throw new LException("paramètre '{0}' manquant", arg.ParamInfo.Name);
                                    }
                                }
                            }
                            else {
                                // Query values are looked up by parameter name; path values are
                                // taken from the segment position computed at registration, then
                                // URL-decoded.
                                string data = null;
                                switch (arg.ParamLocation) {
                                    case RestApiParamInfo.ParameterLocation.Query:
                                        data = lnk.Request.QueryData[arg.ParamInfo.Name];
                                        break;
                                    case RestApiParamInfo.ParameterLocation.Path:
                                        data = HttpUtility.UrlDecode(pathParts[arg.PathIndex]);
                                        break;
                                }
                                // On le convertit
                                if (data != null) {
                                    // String parameters take the text as it came from the query
                                    // data or the decoded path segment.
                                    if (arg.ParamInfo.ParameterType == typeof(string)) {
                                        argsValue[argsIndex] = data;
                                    }
                                    else {
                                        try {
                                            // A TypeConverter able to read strings handles simple
                                            // types, e.g. "42" becomes 42 for an int parameter;
                                            // without one, text starting with "<?xml" is read by
                                            // XmlSerializer and anything else as JSON.
                                            if (arg.ParamConverter != null) {
                                                argsValue[argsIndex] = arg.ParamConverter.ConvertFromString(data);
                                            }
                                            else {
                                                using (StringReader readerData = new StringReader(data)) {
                                                    if (data.StartsWith("<?xml")) {
                                                        // XML
                                                        argsValue[argsIndex] = new System.Xml.Serialization.XmlSerializer(arg.ParamInfo.ParameterType).Deserialize(readerData);
                                                    }
                                                    else {
                                                        // Par défaut, on prend du JSon
                                                        argsValue[argsIndex] = jsonSerializer.Deserialize(new JsonTextReader(readerData), arg.ParamInfo.ParameterType);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex) {
                                            // Any conversion error is rethrown with the raw value,
                                            // parameter name and expected type; the catch below
                                            // turns it into 500 unless an HttpErrorException lies
                                            // inside.
                                            throw new LException(ex, "{0} n'est pas une valeur correcte pour le paramètre {1}, le type attendu est {2}", data, arg.ParamInfo.Name, arg.ParamInfo.ParameterType.Name);
                                        }
                                    }
                                }
                                else {
                                    // Same default rule as for the body: an absent optional
                                    // parameter gets its declared default, while an absent
                                    // required one throws "manquant".
                                    if (arg.ParamInfo.DefaultValue == null || arg.ParamInfo.DefaultValue.GetType() == arg.ParamInfo.ParameterType) {
                                        argsValue[argsIndex] = arg.ParamInfo.DefaultValue;
                                    }
                                    else {
                                        throw new LException("paramètre '{0}' manquant", arg.ParamInfo.Name);
                                    }
                                }
                            }
                        }
                        argsIndex++;
                    }

                    // C'est là qu'on lance la méthode
                    lnk.ContentType = resource.ResponseContentType;
                    // The attribute's content type, application/octet-stream by default, was set
                    // just before, so the method can change it; Task and void methods write
                    // nothing here and the response is what the method set up through its response
                    // parameter.
                    Type returnType = resource.Method.ReturnType;
                    if (returnType == typeof(Task) || returnType == typeof(void)) {
                        if (returnType == typeof(Task)) {
                            // Invoke only returns the Task; awaiting it makes exceptions from the
                            // async body surface as themselves, not as TargetInvocationException.
                            await (Task)resource.Method.Invoke(resource.ApiInstance, argsValue);
                        }
                        else {
                            resource.Method.Invoke(resource.ApiInstance, argsValue);
                        }
                    }
                    else {
                        object value = null;
                        // Task<T>.BaseType is Task, so this selects generic tasks; their Result is
                        // read through the cached property because T is known only at run time.
                        if (returnType.BaseType == typeof(Task)) {
                            Task task = (Task)resource.Method.Invoke(resource.ApiInstance, argsValue);
                            await task;
                            value = resource.AsyncResultGetter.GetValue(task);
                        }
                        else {
                            value = resource.Method.Invoke(resource.ApiInstance, argsValue);
                        }

                        // IRestApiResult values write themselves; Stream values are streamed with
                        // the current content type and status; anything else, null included, is
                        // serialized in the negotiated encoding with lnk.ResponseCode, which the
                        // method may have set.
                        if (value is IRestApiResult) {
                            ((IRestApiResult)value).ConfigureResponse(lnk);
                        }
                        else if (value is Stream) {
                            lnk.ConfigureResponseStream((Stream)value, lnk.ContentType, lnk.ResponseCode, true);
                        }
                        else {
                            ConfigureResponse(lnk, lnk.ResponseCode, returnEncoding, value);
                        }
                    }
                }
                catch (Exception rootException) {
                    // Invoke wraps exceptions from synchronous methods in
                    // TargetInvocationException; dropping that wrapper makes the logged and
                    // returned error the method's own.
                    if (rootException is TargetInvocationException && rootException.InnerException != null) {
                        rootException = rootException.InnerException;
                    }
                    Exception innerException = rootException;
                    // The innermost exception sets the status: an HttpErrorException gives its
                    // ErrorCode and is logged as fatal only when its APIError flag is false,
                    // FileNotFoundException gives 404, anything else 500. The response body is
                    // still built from rootException, not from the innermost one.
                    while (innerException.InnerException != null) {
                        innerException = innerException.InnerException;
                    }
                    HttpErrorException httpError = innerException as HttpErrorException;
                    if (httpError == null || !httpError.APIError) {
                        lnk.Request.Logs.Log(LogLevel.Fatal, "Erreur à l'exécution de l'API {0}", rootException, lnk.Request.URI.AbsolutePath);
                    }
                    HttpStatusCode httpCode = HttpStatusCode.InternalServerError;
                    if (httpError != null) {
                        httpCode = httpError.ErrorCode;
                    }
                    else if (innerException is FileNotFoundException) {
                        httpCode = HttpStatusCode.NotFound;
                    }
                    ConfigureResponse(lnk, httpCode, returnEncoding, new RestApiError(rootException));
                }
                finally {
                    // Runs on every exit, including the early returns above: disposes parsed
                    // arguments and runs resolver clean-ups in parameter order, then removes the
                    // treatment from the table.
                    int argIndex = 0;
                    foreach (var param in argsValue) {
                        if (argsDispose[argIndex]) {
                            (param as IDisposable)?.Dispose();
                        }
                        if (cleanupCallbacks[argIndex] != null) {
                            cleanupCallbacks[argIndex]();
                        }
                        argIndex++;
                    }
                    _ServerMainTraitment.Unregister(pgTraitment);
                }
            }
        }

        /// <summary>
        /// Détermine la méthode HTTP à utiliser par préfixe dans le nom de la méthode invoquée
        /// </summary>
        public static string GuessActionFromMethodName(MethodInfo methodInfo) {
            // The prefix ends before the first uppercase letter after the first character:
            // "GetUserAsync" gives "Get" then "GET", and "postOrder" gives "post" then "POST". A
            // name with no later uppercase letter is taken whole, so "Gets" throws
            // NotSupportedException. Matching ignores case and knows only GET, PUT, POST, DELETE
            // and PATCH.
            int cutPos = 1;
            while (cutPos < methodInfo.Name.Length && !char.IsUpper(methodInfo.Name[cutPos])) {
                cutPos++;
            }
            // Etude de la méthode + interceptions
            string methodName = methodInfo.Name.Substring(0, cutPos);
            switch (methodName.ToLower()) {
                case "get":
                    return "GET";
                case "put":
                    return "PUT";
                case "post":
                    return "POST";
                case "delete":
                    return "DELETE";
                case "patch":
                    return "PATCH";
                default:
                    throw new NotSupportedException(string.Format("Méthode HTTP {0} inconnu, renommez la méthode {1}.{2}", methodName, methodInfo.DeclaringType.FullName, methodInfo.Name));
            }
        }

        /// <summary>
        /// Construit une instance de ressource
        /// </summary>
        private RestApiResource CreateResourceFromMethod(string apiName, string apiPath, MethodInfo method, object apiInstance, RestApiAttribute attr = null) {
            // AddAPIFromInstance passes the attribute it already read; otherwise it is read here
            // and must be present.
            if (attr == null) {
                attr = method.GetCustomAttribute<RestApiAttribute>();
                if (attr == null) {
                    throw new Exception("Vous devez indiquer la définition de la méthode !");
                }
            }

            // Droits nécessaires pour accéder à la ressource
            Rights neededRight = null;
            // Each RestApiRightAttribute adds one entry to the required Rights; two attributes
            // naming the same right keep the later one's permission. No attribute leaves
            // neededRight null, which disables the rights check.
            foreach (RestApiRightAttribute rightAttr in method.GetCustomAttributes<RestApiRightAttribute>()) {
                if (neededRight == null) {
                    neededRight = new Rights();
                }
                neededRight[rightAttr._Right] = rightAttr._Permission;
            }

            string httpMethod = GuessActionFromMethodName(method);
            // Strips the verb prefix by the verb's length, which equals the prefix length:
            // "GetUserAsync" becomes "UserAsync".
            string methodName = method.Name.Substring(httpMethod.Length);

            // The "Async" suffix is dropped only for Task-returning methods: "UserAsync" returning
            // Task<User> becomes "User", while a synchronous method keeps "UserAsync".
            if (methodName.EndsWith("Async")) {
                if (method.ReturnType == typeof(Task) || method.ReturnType.BaseType == typeof(Task)) {
                    methodName = methodName.Substring(0, methodName.Length - 5);
                }
            }

            // Construction de la route
            string routePath = apiPath + (apiPath != "" ? "/" : "") + (attr.Route != null ? attr.Route : methodName);

            // Prise en compte des paramètres
            string[] routeParts = routePath.Split(new[] { '/' });
            // The route is attr.Route when set, otherwise the stripped name, appended to apiPath
            // with '/': apiPath "api/Billing/Invoices" and GetUserAsync give
            // "api/Billing/Invoices/User".
            List<RestApiParamInfo> paramInfos = new List<RestApiParamInfo>();
            foreach (var param in method.GetParameters()) {
                var paramInfo = new RestApiParamInfo(param);
                if (param.ParameterType != typeof(string)) {
                    // A converter is kept only when it converts from string; other types, most
                    // classes among them, are parsed later as JSON or XML.
                    paramInfo.ParamConverter = TypeDescriptor.GetConverter(param.ParameterType);
                    if (!paramInfo.ParamConverter.CanConvertFrom(typeof(string))) {
                        paramInfo.ParamConverter = null;
                    }
                }
                // Query is the default. A parameter whose "{name}" appears after a '/' in the
                // route becomes Path; otherwise a RestApiParamAttribute with Location Body makes
                // it Body. The path test takes precedence over the attribute.
                paramInfo.ParamLocation = RestApiParamInfo.ParameterLocation.Query;
                string pathPart = "{" + param.Name + "}";
                if (routePath.Contains("/" + pathPart)) {
                    paramInfo.ParamLocation = RestApiParamInfo.ParameterLocation.Path;
                    // PathIndex is incremented once per route segment up to and including
                    // "{name}", e.g. by 3 for segments a, b, {id}; ExecuteResourceAsync uses it as
                    // an index into the request path split on '/'.
                    foreach (string part in routeParts) {
                        paramInfo.PathIndex++;
                        if (part == pathPart) {
                            break;
                        }
                    }
                }
                else {
                    var pattr = param.GetCustomAttribute<RestApiParamAttribute>();
                    if (pattr != null) {
                        if (pattr.Location == ParamLocation.Body) {
                            paramInfo.ParamLocation = RestApiParamInfo.ParameterLocation.Body;
                        }
                    }
                }
                paramInfos.Add(paramInfo);
            }
            // Without a ContentType on the attribute, responses default to
            // application/octet-stream.
            return new RestApiResource() {
                ApiName = apiName,
                Path = routePath,
                HttpMethod = httpMethod,
                Params = paramInfos.ToArray(),
                Method = method,
                ApiInstance = apiInstance,
                Attr = attr,
                NeededRights = neededRight,
                ResponseContentType = attr.ContentType ?? "application/octet-stream",
            };
        }

        /// <summary>
        /// Holds what ExecuteResourceAsync needs for one route and verb: target method and
        /// instance, API name for the grant check, parameter bindings, required rights and response
        /// content type.
        /// </summary>
        private class RestApiResource {
            public string ApiName;
            public string Path;
            public string HttpMethod;
            public MethodInfo Method;
            public object ApiInstance;
            public RestApiAttribute Attr;
            public Rights NeededRights;
            public RestApiParamInfo[] Params;
            private PropertyInfo _AsyncResultGetter;
            public PropertyInfo AsyncResultGetter {
                get {
                    // Looked up on first use and cached; stays null for methods whose return type
                    // does not derive directly from Task.
                    if (_AsyncResultGetter == null && Method.ReturnType.BaseType == typeof(Task)) {
                        _AsyncResultGetter = Method.ReturnType.GetProperty("Result");
                    }
                    return _AsyncResultGetter;
                }
            }

            /// <summary>
            /// CreateResourceFromMethod always sets this, from the attribute or the same default.
            /// </summary>
            public string ResponseContentType = "application/octet-stream";
        }
    }
}
