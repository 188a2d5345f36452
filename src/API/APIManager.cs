/*
 * Base for web API managers that holds a replication daemon and offers two ways to resolve objects
 * for plug-ins: an event raised for each requested type, and a per-type table of callbacks that
 * build constructor arguments. OnResolvePlugsInstance fills in the answer for HttpServer types
 * before any handler runs, so the last handler to set InstanceResolved decides the result.
 * SetPlugsArgsResolver adds or replaces a callback and returns the one it replaced, and
 * IsInternalResolved reports whether a type has a callback.
 */
using EmbeddedHttpServer;
using EmbeddedHttpServer.Core;
using RepGestionBase;
using System;
using System.Collections.Concurrent;
using System.Reflection;
using TemplateObjet;

namespace WebServiceCore.API
{
    /// <summary>
    /// Class that contains commons web API
    /// </summary>
    public abstract class APIManager
    {
        public readonly ReplicationDaemon Service;

        public APIManager(ReplicationDaemon daemon) { Service = daemon; }

        #region ResolvePlugs
        public delegate void ResolvePlugsInstanceEventHandler(ResolvePlugsInstanceEventArgs args);
        public event ResolvePlugsInstanceEventHandler ResolvePlugsInstance;

        protected void OnResolvePlugsInstance(ResolvePlugsInstanceEventArgs args)
        {
            // Any request for HttpServer or a subclass gets the server of the event, set before
            // handlers run so they can see it or replace it.
            if (args.AskingType == typeof(HttpServer) || args.AskingType.IsSubclassOf(typeof(HttpServer)))
            {
                args.InstanceResolved = args.HttpServer;
            }

            // Handlers run in subscription order on one shared args object. With no subscriber,
            // InstanceResolved keeps the HttpServer set above, or stays null for other types.
            ResolvePlugsInstance?.Invoke(args);
        }

        public class ResolvePlugsInstanceEventArgs
        {
            internal ResolvePlugsInstanceEventArgs(HttpServer httpServer, Type askingType)
            {
                HttpServer = httpServer;
                AskingType = askingType;
            }

            public readonly HttpServer HttpServer;
            public readonly Type AskingType;
            /// <summary>
            /// Never assigned, so it stays false.
            /// </summary>
            public readonly bool UserSpace;
            public Object InstanceResolved;
        }

        public delegate Object ResolvePlugsArgsCallback(ResolvePlugsArgsArgs args);

        public class ResolvePlugsArgsArgs
        {
            internal ResolvePlugsArgsArgs(HttpResponse response, ProgressTraitment tt, ParameterInfo parameterInfo)
            {
                this.HttpResponse = response;
                // The server is read through the response's Request, so both must be non-null when
                // this is built.
                this.HttpServer = response.Request.HttpServer;
                this.ParameterInfo = parameterInfo;
                this.Traitment = tt;
            }

            public readonly HttpServer HttpServer;
            public readonly HttpResponse HttpResponse;
            public readonly ProgressTraitment Traitment;
            public readonly ParameterInfo ParameterInfo;

            public CleanUpArgHandler CleanUpCallback;

            public delegate void CleanUpArgHandler();
            /// <summary>
            /// Only one cleanup is kept, and a later call replaces the earlier one. Dispose is
            /// bound here and runs only when the holder invokes CleanUpCallback.
            /// </summary>
            public void DisposeAfterUse(IDisposable disposeObject)
            {
                CleanUpCallback = disposeObject.Dispose;
            }
        }

        protected ConcurrentDictionary<Type, ResolvePlugsArgsCallback> _ResolvePlugsArgsCallbacks = new ConcurrentDictionary<Type, ResolvePlugsArgsCallback>();
        /// <summary>
        /// Set call back for an inside api controller constructor arg resolution
        /// </summary>
        /// <param name="typeToResolve">The parameter arg type</param>
        /// <param name="newCallback">The CallBack for building wanted object</param>
        /// <returns></returns>
        public ResolvePlugsArgsCallback SetPlugsArgsResolver(Type typeToResolve, ResolvePlugsArgsCallback newCallback)
        {
            ResolvePlugsArgsCallback oldCallback = null;
            // For a new type the callback is stored directly and oldCallback stays null. For a
            // type that already has one, the update lambda captures the replaced callback. Under
            // contention the lambda may run more than once, and the last value it saw is the one
            // returned.
            _ResolvePlugsArgsCallbacks.AddOrUpdate(typeToResolve, newCallback, (t, o) =>
            {
                oldCallback = o;
                return newCallback;
            });
            return oldCallback;
        }

        internal bool IsInternalResolved(Type type)
        {
            // Matches only the exact registered type. A base or derived type of a registered one
            // returns false.
            return _ResolvePlugsArgsCallbacks.ContainsKey(type);
        }
        #endregion
    }
}
