using EmbeddedHttpServer;
using EmbeddedHttpServer.Core;
using RepGestionBase;
using System.Net;
using TemplateObjet;
using WebServiceCore.RestApi;

namespace Example {
    /// <summary>
    /// Gestionnaire d'API qui ouvre une session pour la seule clé donnée au démarrage
    /// </summary>
    public class ExampleAPIManager : RestAPIManager {
        private readonly string[] _ApiKey;

        public ExampleAPIManager(HttpServer httpServer, ReplicationDaemon daemon, ProgressTraitment serverTraitment, string apiKey) : base(httpServer, daemon, serverTraitment) {
            _ApiKey = apiKey?.Split(new[] { '/' }, 2);
        }

        protected override RestApiResult<WebSession> OnSessionOpenRequired(HttpResponse lnk, string sessionUid, string sessionSecret) {
            // Une autre clé n'ouvre aucune session et sera refusée
            if (_ApiKey == null || _ApiKey.Length != 2 || _ApiKey[0] != sessionUid) {
                return null;
            }
            return new RestApiResult<WebSession>(new ExampleSession(_ApiKey[0], _ApiKey[1]), HttpStatusCode.OK);
        }
    }
}
