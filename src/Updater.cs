/*
 * Holds the updater's persistent state, one JSON object in state.json, and does for Management
 * what needs it: sweeping the domain-validation files this service placed on the IIS site, and
 * telling the endpoint who manages SSL now. The state's "validation" list records each file placed,
 * by its URL path and the SHA-256 of the bytes written; a file that is gone or has changed since is
 * no longer ours and is left alone. ParseInstant reads the ISO-8601 times that bundles and signed
 * answers carry.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace RaltaLio
{
    /// <summary>
    /// The updater's state on this server, and the hand-over of SSL management to the customer and
    /// back.
    /// </summary>
    public sealed class Updater
    {
        readonly Paths paths;
        readonly EndpointClient endpoint;
        readonly IInstanceIdentity identity;
        readonly JObject state;

        /// <summary>
        /// A null endpoint means the one Config names. The state is read from paths.State when the
        /// file exists, and starts empty otherwise.
        /// </summary>
        public Updater(Paths paths, Config config, EndpointClient endpoint, IInstanceIdentity identity)
        {
            this.paths = paths;
            this.endpoint = endpoint ?? new EndpointClient(config.Endpoint);
            this.identity = identity;
            state = File.Exists(paths.State) ? Json.Parse(File.ReadAllText(paths.State, Encoding.UTF8)) : new JObject();
        }

        public void Save()
        {
            Files.WriteAtomic(paths.State, Encoding.UTF8.GetBytes(state.ToString()));
        }

        /// <summary>
        /// Deletes every recorded validation file that is still ours and drops its record; a record
        /// stays when its file has no place or cannot be deleted. True when no record is left. The
        /// caller saves.
        /// </summary>
        public bool RemoveAllValidation(string reason, bool tell)
        {
            Log.Info("removing the domain-validation files placed on the web site: " + reason);
            var records = state["validation"] as JArray;
            if (records != null)
            {
                string why;
                string root = WebRoot.Locate(out why);
                foreach (JToken record in records.ToList())
                {
                    string urlPath = (string)record["path"];
                    string file = root == null ? null : WebRoot.FileFor(root, urlPath, out why);
                    if (file == null) { Log.Warn($"validation file {urlPath} left on record: {why}"); continue; }
                    try
                    {
                        // A file that is gone, or that holds other bytes than were written, is no
                        // longer ours: it stays where it is and only the record goes.
                        if (!File.Exists(file)) Log.Info($"validation file {file} is already gone");
                        else if (!string.Equals(WebRoot.Sha256Of(file), (string)record["sha256"], StringComparison.OrdinalIgnoreCase))
                            Log.Info($"validation file {file} changed since it was written, so it is left in place");
                        else File.Delete(file);
                        record.Remove();
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    { Log.Warn($"validation file {file} could not be deleted: {e.Message}"); }
                }
            }
            if (tell) Tell(reason);
            return records == null || records.Count == 0;
        }

        /// <summary>Hands SSL to the customer: the files go, the endpoint is told, the state is saved.</summary>
        public bool HandOverToCustomer()
        {
            bool removed = RemoveAllValidation("customer-managed", true);
            Save();
            return removed;
        }

        /// <summary>Tells the endpoint that NorlaNor manages SSL on this server again.</summary>
        public void TakeBack()
        {
            Tell("norlanor-managed");
        }

        // A call the endpoint cannot take is logged, not thrown: the choice on this server stands.
        void Tell(string call)
        {
            try { endpoint.Post(call, new JObject { ["instanceId"] = identity.InstanceId() }); }
            catch (EndpointException e) { Log.Warn($"the endpoint was not told {call}: {e.Message}"); }
        }

        /// <summary>
        /// An ISO-8601 time such as 2026-01-02T03:04:05Z, with an optional fraction and Z or an
        /// offset; one without a zone is UTC. Null for null, empty or anything else.
        /// </summary>
        public static DateTimeOffset? ParseInstant(string s)
        {
            DateTimeOffset v;
            return DateTimeOffset.TryParseExact(s, InstantFormats, CultureInfo.InvariantCulture,
                                                DateTimeStyles.AssumeUniversal, out v) ? v : null;
        }

        // K reads Z, an offset such as +02:00, or nothing; FFFFFFF reads a fraction or nothing.
        static readonly string[] InstantFormats = { "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK" };
    }
}
