/*
 * Keeps Item objects in an in-memory concurrent dictionary keyed by id and exposes reading,
 * searching, creating and deleting them, plus the caller's session id, as REST methods of a class
 * marked with IRestAPI. Creation draws ids from a counter shared by all requests, and reading or
 * deleting an unknown id ends in a 404 HttpErrorException.
 */
using EmbeddedHttpServer.Exceptions;
using IOLicence.V2;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using WebServiceCore.RestApi;

namespace Example.Core {
    [RestApiDoc("Objet conservé en mémoire")]
    public class Item {
        [RestApiFieldDoc(RestApiDocAccess.Public, "Identifiant attribué à la création")]
        public int Id;
        [RestApiFieldDoc(RestApiDocAccess.Public, "Nom de l'objet")]
        public string Name;
    }

    [RestApiDoc("Objets conservés en mémoire")]
    public class Items : IRestAPI {
        /// <summary>
        /// Read and written by concurrent requests; each key equals the Id stored in its Item.
        /// </summary>
        private readonly ConcurrentDictionary<int, Item> _Items = new ConcurrentDictionary<int, Item>();
        /// <summary>
        /// Last id handed out, starting at 0, so the first created item gets 1; it is changed only
        /// through Interlocked.
        /// </summary>
        private int _LastId;

        [RestApi(Route = "{id}")]
        [RestApiDoc("Renvoie l'objet de cet identifiant, 404 s'il n'existe pas", Summary = "Lire un objet", UniqueName = "GetItem")]
        public Item GetItem([RestApiDoc("Identifiant de l'objet")] int id) {
            if (!_Items.TryGetValue(id, out Item item)) {
                throw new HttpErrorException(HttpStatusCode.NotFound, string.Format("Objet {0} introuvable", id), true);
            }
            return item;
        }

        [RestApi]
        [RestApiDoc("Renvoie les objets dont le nom contient le texte cherché", Summary = "Chercher des objets", UniqueName = "SearchItems")]
        public Item[] GetSearch([RestApiDoc("Texte cherché dans le nom")] string name = "") {
            // Items with a null Name are skipped. The default empty text matches every named item
            // because Contains("") is true, and the match is ordinal and case-sensitive. Sorting
            // by Id returns creation order.
            return _Items.Values.Where(i => i.Name != null && i.Name.Contains(name)).OrderBy(i => i.Id).ToArray();
        }

        [RestApi]
        [RestApiDoc("Crée un objet et le renvoie avec son identifiant", Summary = "Créer un objet", UniqueName = "CreateItem")]
        public Item PostItem([RestApiBodyParam, RestApiDoc("Objet à créer")] Item item) {
            // Any Id sent by the caller is overwritten, and the atomic increment gives concurrent
            // posts distinct ids.
            item.Id = Interlocked.Increment(ref _LastId);
            _Items[item.Id] = item;
            return item;
        }

        [RestApi(Route = "{id}")]
        [RestApiRight(Right.Items, Permission.Write)]
        [RestApiDoc("Supprime l'objet de cet identifiant, réservé aux sessions qui ont le droit d'écriture", Summary = "Supprimer un objet", UniqueName = "DeleteItem")]
        public void DeleteItem([RestApiDoc("Identifiant de l'objet")] int id) {
            // TryRemove returns false for an id that is unknown or already removed, so deleting
            // the same id a second time also gives 404.
            if (!_Items.TryRemove(id, out _)) {
                throw new HttpErrorException(HttpStatusCode.NotFound, string.Format("Objet {0} introuvable", id), true);
            }
        }

        [RestApi]
        [RestApiDoc("Renvoie le jeton de la session de l'appelant, à donner ensuite dans l'en-tête x-api-token", Summary = "Jeton de session", UniqueName = "GetToken")]
        public string GetToken(WebSession session) {
            return session.Id;
        }
    }
}
