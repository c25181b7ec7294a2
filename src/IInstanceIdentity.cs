/*
 * Names where this host's own instance id comes from. Imds reads it from the instance metadata
 * service; Updater takes any source, so that what it tells the endpoint names this machine.
 */
namespace RaltaLio {

    /// <summary>This host's own instance id, or null while it cannot be read.</summary>
    public interface IInstanceIdentity {
        string InstanceId();
    }
}
