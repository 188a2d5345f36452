using EmbeddedHttpServer.Core;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;

namespace WebServiceCore.RestApi {
    /// <summary>
    /// Marque une classe dont les méthodes sont exposées comme API RESTfull
    /// </summary>
    public interface IRestAPI {
    }

    /// <summary>
    /// Résultat d'API qui configure lui-même la réponse HTTP
    /// </summary>
    public interface IRestApiResult {
        void ConfigureResponse(HttpResponse response);
    }

    public enum ParamLocation {
        Query,
        Body
    }

    public enum RestApiIntent {
        Public,
        Private
    }

    public enum RestApiDocAccess {
        Public,
        Private
    }

    public enum ReturnDataCoding {
        JSON,
        XML
    }

    public class RestApiError {
        public string Message;

        public RestApiError() {
        }

        public RestApiError(string message) {
            Message = message;
        }

        /// <summary>
        /// Le message de l'exception suivi de ceux de ses exceptions internes
        /// </summary>
        public RestApiError(Exception exception) {
            Message = exception.Message;
            for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException) {
                Message += " : " + inner.Message;
            }
        }
    }

    public class RestApiResult<T> : IRestApiResult {
        public T Result;
        public HttpStatusCode? LocalResponseCode;
        private readonly HttpStatusCode _ResponseCode = HttpStatusCode.OK;
        private RestApiError _Error;

        public RestApiResult() {
        }

        public RestApiResult(T result, HttpStatusCode code) {
            Result = result;
            _ResponseCode = code;
        }

        public HttpStatusCode ResponseCode => LocalResponseCode ?? _ResponseCode;

        public void ConfigureResponse(HttpResponse response) {
            using (StreamWriter writer = new StreamWriter(response.ConfigureResponseStream("application/json; charset=utf-8", ResponseCode))) {
                new JsonSerializer().Serialize(writer, _Error ?? (object)Result);
            }
        }

        /// <summary>
        /// Garde l'erreur et son code pour un résultat d'un autre type
        /// </summary>
        public static explicit operator RestApiResult<T>(RestApiResult error) {
            return new RestApiResult<T>() { _Error = error.Result, LocalResponseCode = error.ResponseCode };
        }
    }

    /// <summary>
    /// Ajoute à l'API les méthodes publiques statiques du type indiqué
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RestApiImportAttribute : Attribute {
        public readonly MethodInfo[] MethodsToImport;

        public RestApiImportAttribute(Type type) {
            MethodsToImport = type.GetMethods(BindingFlags.Public | BindingFlags.Static);
        }
    }

    public class RestApiParamInfo {
        public enum ParameterLocation {
            Query,
            Path,
            Body
        }

        public readonly ParameterInfo ParamInfo;
        public TypeConverter ParamConverter;
        public ParameterLocation ParamLocation;
        /// <summary>
        /// Position du segment dans le chemin de la requête
        /// </summary>
        public int PathIndex;

        public RestApiParamInfo(ParameterInfo paramInfo) {
            ParamInfo = paramInfo;
        }
    }
}
