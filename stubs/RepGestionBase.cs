// Stand-in for the maker's "RepGestionBase" library: WebServiceCore only keeps a reference to the daemon.
namespace RepGestionBase {
    public class ReplicationDaemon {
    }
}
