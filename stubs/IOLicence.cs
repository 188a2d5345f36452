// Stand-in for the maker's "IOLicence.V2" library: only the rights model that WebServiceCore checks.
using System.Collections.Generic;
using System.Linq;

namespace IOLicence.V2 {
    public enum Right {
        Items,
        Administration
    }

    /// <summary>
    /// Permissions rangées de la plus faible à la plus forte
    /// </summary>
    public enum Permission {
        None,
        Read,
        Write
    }

    public class Rights {
        private readonly Dictionary<Right, Permission> _Permissions = new Dictionary<Right, Permission>();

        public Permission this[Right right] {
            get { return _Permissions.TryGetValue(right, out Permission permission) ? permission : Permission.None; }
            set { _Permissions[right] = value; }
        }

        /// <summary>
        /// Vrai lorsque chaque droit demandé est détenu avec au moins sa permission
        /// </summary>
        public bool ContainsAll(Rights neededRights) {
            return neededRights._Permissions.All(kv => this[kv.Key] >= kv.Value);
        }
    }
}
