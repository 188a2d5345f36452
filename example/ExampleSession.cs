using EmbeddedHttpServer.Core;
using IOLicence.V2;
using System;
using System.Collections.Generic;
using TemplateObjet;
using WebServiceCore.RestApi;

namespace Example {
    /// <summary>
    /// Session ouverte par une clé API : accès à l'API Core avec le droit d'écriture sur les objets
    /// </summary>
    public class ExampleSession : WebSession {
        private readonly string _Secret;

        public ExampleSession(string keyId, string secret) : base(keyId, TimeSpan.FromMinutes(30)) {
            _Secret = secret;
            _GrantedApi = new HashSet<string>() { "Core" };
            _RightsV2 = new Rights();
            _RightsV2[Right.Items] = Permission.Write;
        }

        public override RestApiError CollectEnvironment(ProgressTraitment pgLoad, HttpRequest request) {
            return null;
        }

        public override bool CheckIdentity(string secret) {
            return secret == _Secret;
        }
    }
}
