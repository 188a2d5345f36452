/*
 * Abstract HTTP session that adds granted API names and V2 rights, which subclasses fill through
 * protected fields. Subclasses also gather request environment, reporting a RestApiError, and
 * check identity against a secret.
 */
using System;
using System.Collections.Generic;
using EmbeddedHttpServer.Utils;
using LoadResources;
using System.Collections.Concurrent;
using EmbeddedHttpServer.Core;
using TemplateObjet;

namespace WebServiceCore.RestApi
{
    public abstract class WebSession : HttpSession
    {
        protected HashSet<String> _GrantedApi;
        protected IOLicence.V2.Rights _RightsV2;

        public HashSet<string> GrantedApi => _GrantedApi;

        public IOLicence.V2.Rights RightsV2 => _RightsV2;

        public WebSession(string epId = null, TimeSpan? maxIdleTime = null) : base(epId, maxIdleTime)
        {
        }

        public abstract RestApiError CollectEnvironment(ProgressTraitment pgLoad, HttpRequest request);

        public abstract bool CheckIdentity(string secret);
    }

}
