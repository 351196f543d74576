using System.Collections.Generic;

namespace Oxide.Plugins.BelroRaCore
{
    // One name-history row: when this name was first and last seen.
    public sealed class NameEntry
    {
        public string name;
        public long firstSeen;
        public long lastSeen;
    }

    // One dossier note.
    public sealed class NoteRecord
    {
        public int id;
        public long ts;
        public string author;
        public string text;
    }

    // A queued message for a player.
    public sealed class PendingMessage
    {
        public long ts;
        public int reportId;
        public string text;
    }

    // ---- PlayerRecord: per-player dossier, keyed by SteamID64 string in PlayersFile ------
    public sealed class PlayerRecord
    {
        public List<NameEntry> names = new List<NameEntry>();
        public long firstSeen;
        public long lastSeen;
        public long playtimeSec;
        public int sessions;
        public bool watched;
        public List<string> flags = new List<string>();
        public int kills;
        public int deaths;
        public List<string> ipHashes = new List<string>();
        public List<NoteRecord> notes = new List<NoteRecord>();
        public int nextNoteId = 1;
        public int reportsAgainst;
        public int reportsFiled;
        public List<PendingMessage> pending = new List<PendingMessage>();
        // Cached country code and when it was looked up.
        public string country;
        public long countryAt;

        /// <summary>Most recently seen name, or empty.</summary>
        public string LastName()
        {
            if (names == null || names.Count == 0) return string.Empty;
            var newest = names[0];
            // Using >= means that among rows with equal lastSeen, the later one in the list wins.
            foreach (var n in names) if (n.lastSeen >= newest.lastSeen) newest = n;
            return newest.name ?? string.Empty;
        }

        /// <summary>
        /// Restores missing lists, drops null entries and keeps nextNoteId above every
        /// existing note id.
        /// </summary>
        public void Repair()
        {
            if (names == null) names = new List<NameEntry>();
            // Rows without a name are dropped so LastName never returns a name from a broken row.
            names.RemoveAll(entry => entry == null || entry.name == null);
            if (ipHashes == null) ipHashes = new List<string>();
            if (notes == null) notes = new List<NoteRecord>();
            notes.RemoveAll(note => note == null);
            if (flags == null) flags = new List<string>();
            if (pending == null) pending = new List<PendingMessage>();
            // Lifting the counter above the highest id keeps new note ids unique after a load or
            // an edit by hand; for example, notes 3 and 7 give 8.
            if (nextNoteId < 1) nextNoteId = 1;
            foreach (var n in notes) if (n.id >= nextNoteId) nextNoteId = n.id + 1;
        }
    }

    // The shape of players.json.
    public sealed class PlayersFile
    {
        public int v = 1;
        /// <summary>
        /// Keys are SteamID64 strings; records should pass through Repair after loading, because
        /// the JSON can hold null lists.
        /// </summary>
        public Dictionary<string, PlayerRecord> players = new Dictionary<string, PlayerRecord>();
    }

    // Result of the connect-time fold: the IpHash to stamp on the presence event, whether
    // the player is watched, first-ever sighting.
    public sealed class ConnectResult
    {
        public string IpHash;
        public bool Watched;
        public bool FirstTime;
    }
}
