/*
 * Builds an OpenAPI document for one API by reflecting over the methods of its routes. Each route
 * becomes an operation under its path relative to the base path, with query or path parameters, an
 * optional JSON request body and a 200 response typed from the return value. BuildSchema writes
 * simple types and enums inline, turns arrays and IEnumerable<T> into array schemas, and turns any
 * other type into a reference into the shared components, which it fills the first time it meets
 * that type. The components object belongs to the builder and is attached to each document, so
 * schemas accumulate across calls on one instance.
 */
using EmbeddedHttpServer.Core;
using LoadResources;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace WebServiceCore.RestApi {
    /// <summary>
    /// Construit la documentation OpenAPI d'une API depuis ses routes et leurs méthodes
    /// </summary>
    public class OpenAPIAutoBuilder {
        private readonly RestAPIManager _Manager;
        private readonly bool _GeneratePrivateDoc;
        /// <summary>
        /// Keyed by the short type name, so the first type met with a given name defines the entry.
        /// </summary>
        private readonly OpenApiComponents _Components = new OpenApiComponents();

        // Types simples : type et format OpenAPI
        private static readonly Dictionary<Type, string[]> _SimpleSchemas = new Dictionary<Type, string[]> {
            { typeof(string), new[] { "string", null } },
            { typeof(char), new[] { "string", null } },
            { typeof(bool), new[] { "boolean", null } },
            { typeof(byte), new[] { "integer", "int32" } },
            { typeof(sbyte), new[] { "integer", "int32" } },
            { typeof(short), new[] { "integer", "int32" } },
            { typeof(ushort), new[] { "integer", "int32" } },
            { typeof(int), new[] { "integer", "int32" } },
            { typeof(uint), new[] { "integer", "int64" } },
            { typeof(long), new[] { "integer", "int64" } },
            { typeof(ulong), new[] { "integer", "int64" } },
            { typeof(float), new[] { "number", "float" } },
            { typeof(double), new[] { "number", "double" } },
            { typeof(decimal), new[] { "number", null } },
            { typeof(DateTime), new[] { "string", "date-time" } },
            { typeof(Guid), new[] { "string", "uuid" } },
        };

        public OpenAPIAutoBuilder(HttpRequest request, RestAPIManager manager, bool generatePrivateDoc) {
            _Manager = manager;
            _GeneratePrivateDoc = generatePrivateDoc;
        }

        internal OpenApiDocument BuildDocumentation(string basePath, RestAPIManager.Documentation doc) {
            OpenApiDocument document = new OpenApiDocument() {
                Info = new OpenApiInfo() { Title = doc.ApiName, Version = LoadPack.ProductVersion.ToString(), Description = doc.README },
                Paths = new OpenApiPaths(),
                Components = _Components
            };
            foreach (RestAPIManager.Route route in doc.Routes) {
                RestApiAttribute attr = route.Method.GetCustomAttribute<RestApiAttribute>();
                // Private routes are left out unless private documentation was requested at
                // construction.
                if (attr.Intent == RestApiIntent.Private && !_GeneratePrivateDoc) {
                    continue;
                }
                string path = RelativePath(basePath, route.Path);
                // The path item, and its description taken from the declaring class, is created
                // for the first route on a path; later routes on the same path only add
                // operations.
                if (!document.Paths.ContainsKey(path)) {
                    document.Paths.Add(path, new OpenApiPathItem() { Description = route.Method.DeclaringType.GetCustomAttribute<RestApiDocAttribute>()?.Description });
                }
                RestApiDocAttribute methodDoc = route.Method.GetCustomAttribute<RestApiDocAttribute>();
                OpenApiOperation operation = new OpenApiOperation() {
                    Summary = methodDoc?.Summary,
                    Description = methodDoc?.Description,
                    OperationId = methodDoc?.UniqueName
                };
                foreach (ParameterInfo param in route.Method.GetParameters()) {
                    // Les paramètres que le gestionnaire résout lui-même ne sont pas demandés à l'appelant
                    if (!param.ParameterType.IsPrimitive && _Manager.IsInternalResolved(param.ParameterType)) {
                        continue;
                    }
                    RestApiParamAttribute paramAttr = param.GetCustomAttribute<RestApiParamAttribute>();
                    string description = param.GetCustomAttribute<RestApiDocAttribute>()?.Description;
                    // Example: for route "items/{id}" and parameter id, "/{id}" is found, so id
                    // becomes a required path parameter. A route starting with "{id}" and no slash
                    // before it would not match.
                    bool inPath = route.Path.Contains("/{" + param.Name + "}");
                    // A body parameter that is also in the path stays a path parameter. A later
                    // body parameter replaces the request body set by an earlier one.
                    if (!inPath && paramAttr?.Location == ParamLocation.Body) {
                        operation.RequestBody = new OpenApiRequestBody() { Description = description, Required = !param.HasDefaultValue };
                        operation.RequestBody.Content["application/json"] = new OpenApiMediaType() { Schema = BuildSchema(param.ParameterType) };
                    }
                    else {
                        // Example: GetSearch(string name = "") gives an optional query parameter
                        // "name" with a string schema.
                        operation.Parameters.Add(new OpenApiParameter() { Name = param.Name, In = inPath ? ParameterLocation.Path : ParameterLocation.Query, Required = inPath || !param.HasDefaultValue, Description = description, Deprecated = paramAttr?.Obsolete ?? false, Schema = BuildSchema(param.ParameterType) });
                    }
                }
                OpenApiResponse response = new OpenApiResponse() { Description = route.Method.ReturnParameter.GetCustomAttribute<RestApiDocAttribute>()?.Description ?? "OK" };
                Type returnType = route.Method.ReturnType;
                // Unwraps Task<T>, so a method returning Task<Item[]> documents an Item[]
                // response.
                if (returnType.BaseType == typeof(Task) && returnType.IsGenericType) {
                    returnType = returnType.GetGenericArguments()[0];
                }
                // void and plain Task give a 200 response with no content.
                if (returnType != typeof(void) && returnType != typeof(Task)) {
                    response.Content[attr.ContentType ?? "application/json"] = new OpenApiMediaType() { Schema = BuildSchema(returnType) };
                }
                operation.Responses["200"] = response;
                // The HTTP verb is parsed case-insensitively from the method name into
                // OperationType, and Enum.Parse throws if it names no member. A second route with
                // the same path and verb replaces the first operation.
                document.Paths[path].Operations[Enum.Parse<OperationType>(RestAPIManager.GuessActionFromMethodName(route.Method), true)] = operation;
            }
            return document;
        }

        /// <summary>
        /// Chemin de la route relatif au chemin de base, ou chemin complet lorsqu'elle est hors de la base
        /// </summary>
        private static string RelativePath(string basePath, string routePath) {
            string basePart = basePath.Trim('/');
            string path = routePath.TrimStart('/');
            // Example: base "/api/" and route "/api/items/{id}" give "/items/{id}". Route
            // "/apiary" is kept whole because it neither equals "api" nor starts with "api/", and
            // a route equal to the base gives "/".
            if (basePart != "" && (path == basePart || path.StartsWith(basePart + "/"))) {
                path = path.Substring(basePart.Length);
            }
            return "/" + path.TrimStart('/');
        }

        private OpenApiSchema BuildSchema(Type type) {
            Type nullableType = Nullable.GetUnderlyingType(type);
            // Example: int? gives the int32 integer schema with Nullable set.
            if (nullableType != null) {
                OpenApiSchema schema = BuildSchema(nullableType);
                schema.Nullable = true;
                return schema;
            }
            if (_SimpleSchemas.TryGetValue(type, out string[] simple)) {
                // A new schema each call, so callers setting Description or Nullable never change
                // a shared object.
                return new OpenApiSchema() { Type = simple[0], Format = simple[1] };
            }
            // Les énumérations sont sérialisées par leur valeur
            if (type.IsEnum) {
                return new OpenApiSchema() { Type = "integer", Enum = Enum.GetValues(type).Cast<object>().Select(v => (IOpenApiAny)new OpenApiInteger(Convert.ToInt32(v))).ToList() };
            }
            // string is matched by the simple table before this point; otherwise, as
            // IEnumerable<char>, it would become an array of strings.
            if (type.IsArray) {
                return new OpenApiSchema() { Type = "array", Items = BuildSchema(type.GetElementType()) };
            }
            // The type itself is tried first, so IEnumerable<T> matches directly. Example:
            // List<Item> gives an array of Item references, and Dictionary<K,V> gives an array of
            // KeyValuePair<K,V> objects.
            Type enumerable = new[] { type }.Concat(type.GetInterfaces()).FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            if (enumerable != null) {
                return new OpenApiSchema() { Type = "array", Items = BuildSchema(enumerable.GetGenericArguments()[0]) };
            }
            // Les autres classes sont décrites une fois dans les composants
            if (!_Components.Schemas.ContainsKey(type.Name)) {
                OpenApiSchema schema = new OpenApiSchema() { Type = "object", Description = type.GetCustomAttribute<RestApiDocAttribute>()?.Description };
                // The schema is registered before its members are walked, so a type holding a
                // field of its own type finds the key and gets a reference instead of recursing
                // endlessly.
                _Components.Schemas[type.Name] = schema;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance)) {
                    RestApiDocAttribute fieldDoc = field.GetCustomAttribute<RestApiDocAttribute>();
                    // A field is dropped only when its doc is a RestApiFieldDocAttribute with
                    // Private access; fields with plain RestApiDoc or no doc are kept.
                    if ((fieldDoc as RestApiFieldDocAttribute)?.Access != RestApiDocAccess.Private || _GeneratePrivateDoc) {
                        AddProperty(schema, field.Name, field.FieldType, fieldDoc);
                    }
                }
                // Properties have no access filter and always appear.
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
                    AddProperty(schema, property.Name, property.PropertyType, property.GetCustomAttribute<RestApiDocAttribute>());
                }
            }
            // Every complex type, whether new or already known, is returned as a fresh reference
            // object.
            return new OpenApiSchema() { Reference = new OpenApiReference() { Type = ReferenceType.Schema, Id = type.Name } };
        }

        private void AddProperty(OpenApiSchema schema, string name, Type type, RestApiDocAttribute doc) {
            OpenApiSchema property = BuildSchema(type);
            // For a complex type the description lands on the reference object, not on the shared
            // component schema.
            property.Description = doc?.Description;
            schema.Properties[name] = property;
        }
    }
}
