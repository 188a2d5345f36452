using EmbeddedHttpServer;
using RepGestionBase;
using System;
using System.Threading;
using TemplateObjet;

namespace Example {
    public class Program {
        /// <summary>
        /// Crée le serveur et le gestionnaire d'API, enregistre les API, publie la documentation et démarre le serveur
        /// </summary>
        /// <param name="apiKey">Clé "id/secret" qui ouvre une session, ou null</param>
        public static HttpServer Start(int port, string apiKey) {
            HttpServer server = new HttpServer(port);
            ExampleAPIManager manager = new ExampleAPIManager(server, new ReplicationDaemon(), new ProgressTraitment("exemple"), apiKey);
            manager.AutodetectAPI("");
            manager.PublishDoc("", false, "/api");
            server.Start();
            return server;
        }

        public static void Main(string[] args) {
            Start(int.Parse(args[0]), args.Length > 1 ? args[1] : null);
            Console.WriteLine("Serveur à l'écoute sur http://127.0.0.1:{0}/, documentation sur /api", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
