using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;

namespace Oxide.Plugins.BelroRaCore
{
    /// <summary>
    /// The export download: a zip archive of JSON files, one per kind of data, built off the game
    /// thread from strings prepared on it.
    /// </summary>
    public static class ExportContainer
    {
        public const string HeadEntry = "export.json";
        public const string PlayersEntry = "players.json";
        public const string ReportsEntry = "reports.json";
        public const string AuditEntry = "audit.json";
        public const string EventsEntry = "events.json";
        public const string SubscriptionsEntry = "subscriptions.json";
        public const string VapidEntry = "vapid.json";

        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// head is the export's own object left open after its last member (the config), so it is
        /// closed here. Players and events are joined into the shapes of their data files
        /// (PlayersFile, the event log's file). The VAPID private key is included only when there
        /// is one, so a restored server keeps its push subscriptions working.
        /// </summary>
        public static byte[] Build(string head, string[] playerParts, string reportsJson, string auditJson, string[] eventJsons, string subsJson, byte[] vapidPrivateRaw)
        {
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    Add(zip, HeadEntry, head + "}");
                    Add(zip, PlayersEntry, "{\"v\":1,\"players\":" + PlayerBook.FileJson(playerParts) + "}");
                    Add(zip, ReportsEntry, reportsJson);
                    Add(zip, AuditEntry, auditJson);
                    Add(zip, EventsEntry, EvlatiaEventLog.FileJson(eventJsons));
                    Add(zip, SubscriptionsEntry, subsJson);
                    if (vapidPrivateRaw != null)
                        Add(zip, VapidEntry, "{\"privateKey\":" + JsonConvert.ToString(B64Url.Encode(vapidPrivateRaw)) + "}");
                }
                // The archive is complete only once it is disposed, which writes the central directory.
                return stream.ToArray();
            }
        }

        private static void Add(ZipArchive zip, string name, string json)
        {
            ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
            using (var writer = new StreamWriter(entry.Open(), Utf8))
                writer.Write(json);
        }
    }
}
