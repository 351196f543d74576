/*
 * Tracks painted-sign images per entity face in a record list ordered by id, with a count of alive
 * records per entity and a first-in-first-out queue of ids awaiting their image bytes. Adopt
 * rebuilds this from a loaded index file. Update records each painting, replacing or coalescing
 * earlier ones. NextPending and ApplyRead drive the read cycle, and ApplyLoaded fills bytes back
 * from disk. totalBytes follows the sizes of stored images, and the byte, per-painter and record
 * caps evict or forget entries through ReleaseTheBytes, which also calls the DeleteFile hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Oxide.Plugins.BelroRaCore
{
            public sealed class SignBook
    {
        /// <summary>
        /// Kept in ascending id order: Adopt sorts, and Update appends ids from NextId, which is
        /// above every present id. Find depends on this order.
        /// </summary>
        private readonly List<SignEntry> records = new List<SignEntry>();
        /// <summary>
        /// Count of alive records per entity, across all faces; an entity with none is absent,
        /// which lets Live and EntityKilled return early.
        /// </summary>
        private readonly Dictionary<ulong, int> liveByEntity = new Dictionary<ulong, int>();
        /// <summary>
        /// The list gives read order, and pendingSet blocks duplicates and answers membership
        /// checks.
        /// </summary>
        private readonly List<int> pending = new List<int>();
        private readonly HashSet<int> pendingSet = new HashSet<int>();
        /// <summary>
        /// Sum of bytes over records whose image is stored; ReleaseTheBytes and ApplyLoaded keep it
        /// in step.
        /// </summary>
        private long totalBytes;
        public int NextId = 1;
        public readonly SignStats Stats = new SignStats();
        /// <summary>
        /// Either hook may be null and is then skipped: WriteFile runs after a successful read,
        /// DeleteFile when an on-disk record loses its bytes.
        /// </summary>
        public System.Action<SignEntry> WriteFile;
        public System.Action<int> DeleteFile;

        public IList<SignEntry> Records { get { return records; } }
        public long TotalBytes { get { return totalBytes; } }
        public int PendingCount { get { return pending.Count; } }
        public bool IsTracked(ulong entityId) { return liveByEntity.ContainsKey(entityId); }

        public SignEntry Find(int id)
        {
            // Binary search by id: for ids 2, 5, 9 and target 9, mid 1 holds 5, so lo becomes 2,
            // and mid 2 matches.
            int lo = 0, hi = records.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                int midId = records[mid].id;
                if (midId == id) return records[mid];
                if (midId < id) lo = mid + 1; else hi = mid - 1;
            }
            return null;
        }

        public void Adopt(SignIndexFile file)
        {
            records.Clear(); liveByEntity.Clear(); pending.Clear(); pendingSet.Clear();
            totalBytes = 0;
            int topId = 0;
            // A null list counts as empty, null entries are skipped, and the order by id sets up
            // Find.
            foreach (SignEntry r in ((IEnumerable<SignEntry>)file.records ?? new List<SignEntry>()).Where(r => r != null).OrderBy(r => r.id))
            {
                ulong entityKey;
                // NumberStyles.None accepts plain digits only, with no sign or whitespace; such
                // records and ids of 0 or less are skipped.
                if (r.id <= 0 || !ulong.TryParse(r.entityId, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out entityKey)) continue;
                // The sort is stable, so for a repeated id the first one in file order survives.
                if (records.Count > 0 && records[records.Count - 1].id == r.id) continue;
                r.EntityKey = entityKey;
                // An unknown state becomes Replaced, so it is never counted as alive.
                if (r.state != Sign.StateAlive && r.state != Sign.StateDestroyed && r.state != Sign.StateReplaced && r.state != Sign.StateOrphaned)
                    r.state = Sign.StateReplaced;
                if (r.pos == null || r.pos.Length != 3) r.pos = new double[3];
                // Bytes are not loaded here; stored images are marked OnDisk and counted in
                // totalBytes until ApplyLoaded supplies the data.
                r.Data = null;
                r.OnDisk = r.image == Sign.ImageStored;
                if (r.image == Sign.ImageStored) totalBytes += r.bytes;
                records.Add(r);
                if (r.state == Sign.StateAlive) Register(entityKey);
                topId = Math.Max(topId, r.id);
            }
            // NextId never falls below the saved value or below the top id plus one: saved 4 with
            // top id 10 gives 11.
            NextId = Math.Max(file.nextId, topId + 1);
        }
        public SignIndexFile ToFile() { return new SignIndexFile { nextId = NextId, records = records }; }

        private void Register(ulong entity) { int count; liveByEntity.TryGetValue(entity, out count); liveByEntity[entity] = count + 1; }
        private void Unregister(ulong entity)
        {
            int count; if (!liveByEntity.TryGetValue(entity, out count)) return;
            if (count <= 1) liveByEntity.Remove(entity); else liveByEntity[entity] = count - 1;
        }
        /// <summary>
        /// Returns early when the state is unchanged; otherwise leaving Alive unregisters and
        /// entering Alive registers, so liveByEntity matches. Only Destroyed stamps destroyedAt,
        /// which Prune reads.
        /// </summary>
        public void SetState(SignEntry r, string state, long now)
        {
            if (r.state == state) return;
            if (r.state == Sign.StateAlive) Unregister(r.EntityKey);
            if (state == Sign.StateAlive) Register(r.EntityKey);
            r.state = state;
            if (state == Sign.StateDestroyed) r.destroyedAt = now;
        }
        /// <summary>
        /// Scans from the end, so the highest id, the newest, wins whatever its state.
        /// </summary>
        private SignEntry Newest(ulong entity, int face)
        {
            for (int i = records.Count - 1; i >= 0; i--)
            {
                SignEntry r = records[i];
                if (r.EntityKey == entity && r.face == face) return r;
            }
            return null;
        }
        private SignEntry Live(ulong entity, int face)
        {
            if (!liveByEntity.ContainsKey(entity)) return null;
            for (int i = records.Count - 1; i >= 0; i--)
            {
                SignEntry r = records[i];
                if (r.EntityKey == entity && r.face == face && r.state == Sign.StateAlive) return r;
            }
            return null;
        }

        private void Queue(SignEntry r) { if (pendingSet.Add(r.id)) pending.Add(r.id); }
        private void Dequeue(int id) { if (pendingSet.Remove(id)) pending.Remove(id); }
        /// <summary>
        /// Subtracts bytes only while the image is stored and drops the memory and disk copies, but
        /// leaves image state to the caller.
        /// </summary>
        private void ReleaseTheBytes(SignEntry r)
        {
            if (r.image == Sign.ImageStored) totalBytes -= r.bytes;
            r.Data = null;
            if (r.OnDisk) { r.OnDisk = false; if (DeleteFile != null) DeleteFile(r.id); }
        }

        public SignEntry Update(ulong entity, string prefab, int face, int faces, uint crc, int fileType,
            string painterId, string painterName, string ownerId, double x, double y, double z, double worldSize, long now)
        {
            // A zero crc retires the face's live entry as Replaced and records nothing new.
            if (crc == 0)
            {
                SignEntry alive = Live(entity, face);
                if (alive != null) SetState(alive, Sign.StateReplaced, now);
                return null;
            }
            painterId = painterId ?? string.Empty;
            SignEntry r = Newest(entity, face);
            // An unchanged painting on the live newest record is returned untouched.
            if (r != null && r.state == Sign.StateAlive && r.crc == crc) return r;
            // The same painter repainting within CoalesceSec, with the clock not running
            // backwards, reuses the record and its id: ts 100 is coalesced up to 100 +
            // CoalesceSec, and one second later a new record is made.
            if (r != null && r.state == Sign.StateAlive && painterId.Length > 0 && r.painterId == painterId
                && now - r.ts <= SignLimits.CoalesceSec && now >= r.ts)
            {
                ReleaseTheBytes(r);
                r.crc = crc; r.ts = now; r.fileType = fileType;
                r.image = Sign.ImageReading; r.bytes = 0; r.contentType = null; r.width = null; r.height = null;
                Queue(r);
                return r;
            }
            SignEntry existing = Live(entity, face);
            // Otherwise any live entry for this face becomes Replaced before the new record is
            // appended.
            if (existing != null) SetState(existing, Sign.StateReplaced, now);

            // It starts as Replaced because SetState ignores a same-state call; the switch to
            // Alive below is what registers it in liveByEntity.
            SignEntry fresh = new SignEntry
            {
                id = NextId++,
                entityId = entity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                EntityKey = entity,
                prefab = EvlatiaText.Clip(prefab ?? string.Empty, 64),
                type = SignImages.TypeOf(prefab),
                face = face, faces = faces,
                painterId = EvlatiaText.Clip(painterId, 32),
                painterName = EvlatiaText.Clip(painterName ?? string.Empty, 128),
                ownerId = ownerId ?? string.Empty,
                ts = now,
                grid = SignGrid.Square(x, z, worldSize),
                pos = new[] { RoundCoord(x), RoundCoord(y), RoundCoord(z) },
                crc = crc, state = Sign.StateReplaced, image = Sign.ImageReading,
                fileType = fileType,
            };
            records.Add(fresh);
            SetState(fresh, Sign.StateAlive, now);
            Queue(fresh);
            // Both caps run after the append and may forget older records, including this
            // painter's earliest.
            CapPainter(fresh.painterId, now);
            EnforceRetention();
            return fresh;
        }

        private static double RoundCoord(double v)
        {
            // Non-finite coordinates become 0; others round to one decimal away from zero: 12.25
            // gives 12.3 and -12.25 gives -12.3.
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0;
            return Math.Round(v, 1, MidpointRounding.AwayFromZero);
        }

        private void CapPainter(string painterId, long now)
        { 
            if (string.IsNullOrEmpty(painterId)) return;
            int count = 0;
            foreach (SignEntry e in records) if (e.painterId == painterId) count++;
            // Counts the painter's records in every state, then forgets the lowest-id ones until
            // the count is at MaxPerPainter. An empty painter id is exempt.
            for (; count > SignLimits.MaxPerPainter; count--)
            {
                SignEntry oldest = records.First(e => e.painterId == painterId);
                Forget(oldest);
            }
        }

        private void EnforceRetention()
        {
            while (records.Count > SignLimits.MaxRecords)
            {
                // Prefers the oldest record that is not alive, and drops records[0] only when all
                // are alive.
                SignEntry oldest = records.FirstOrDefault(e => e.state != Sign.StateAlive) ?? records[0];
                Forget(oldest);
            }
        }
        private void Forget(SignEntry r)
        {
            ReleaseTheBytes(r);
            Dequeue(r.id);
            if (r.state == Sign.StateAlive) Unregister(r.EntityKey);
            records.Remove(r);
            // Forget releases bytes, leaves the queue, fixes the live count and removes the
            // record, so no index keeps a stale id.
            Stats.Dropped++;
        }

        public int EntityKilled(ulong entity, long now)
        {
            // Returns how many alive records were marked Destroyed; their pending reads are
            // removed and a Reading image becomes Failed.
            if (!liveByEntity.ContainsKey(entity)) return 0;
            int n = 0;
            foreach (SignEntry r in records)
            {
                if (r.EntityKey != entity) continue;
                if (pendingSet.Contains(r.id))
                {
                    Dequeue(r.id);
                    if (r.image == Sign.ImageReading) r.image = Sign.ImageFailed;
                }
                if (r.state == Sign.StateAlive) { SetState(r, Sign.StateDestroyed, now); n++; }
            }
            return n;
        }
        public SignEntry NextPending()
        {
            while (pending.Count > 0)
            {
                // Pops in queue order; ids whose record is gone or no longer Reading are skipped,
                // and null means the queue is empty.
                int id = pending[0];
                pending.RemoveAt(0);
                pendingSet.Remove(id);
                SignEntry r = Find(id);
                if (r != null && r.image == Sign.ImageReading) return r;
            }
            return null;
        }
        /// <summary>
        /// Queue ignores an id that is already pending, so repeat calls do not read twice.
        /// </summary>
        public void QueueRead(SignEntry r) { r.image = Sign.ImageReading; Queue(r); }

        public void ApplyRead(SignEntry r, byte[] data)
        {
            Dequeue(r.id);
            ReleaseTheBytes(r);
            Stats.Reads++;
            // Outcomes in order: null data is Failed, oversize is TooLarge with its size kept but
            // not counted in totalBytes, and unrecognised bytes are NotAnImage. Only a stored
            // image is counted, written and checked against the total cap.
            if (data == null) { r.image = Sign.ImageFailed; return; }
            Stats.ReadBytes += data.Length;
            r.bytes = data.Length;
            if (data.Length > SignLimits.MaxImageBytes) { r.image = Sign.ImageTooLarge; return; }

            // The image kind comes from the bytes themselves.
            SignImageInfo info;
            if (!SignImages.Sniff(data, out info)) { r.image = Sign.ImageNotAnImage; return; }
            r.contentType = info.ContentType;
            r.width = info.Width;
            r.height = info.Height;

            r.image = Sign.ImageStored;
            r.Data = data;
            totalBytes += data.Length;
            if (WriteFile != null) WriteFile(r);
            EnforceTotal();
        }

        public void ApplyLoaded(int id, byte[] data)
        {
            SignEntry r = Find(id);
            // Acts only on stored records with no data in memory, so a late or repeated load is
            // ignored.
            if (r == null || r.image != Sign.ImageStored || r.Data != null) return;
            SignImageInfo info;
            if (data == null || data.Length > SignLimits.MaxImageBytes || !SignImages.Sniff(data, out info))
            {
                // Disk has nothing there (or the wrong thing). Never serve a guess.
                totalBytes -= r.bytes;
                r.image = Sign.ImageFailed;
                if (r.OnDisk) { r.OnDisk = false; if (DeleteFile != null) DeleteFile(r.id); }
                return;
            }
            // Adjusts by the difference: recorded 1000 with 1200 loaded adds 200.
            totalBytes += data.Length - r.bytes;
            r.bytes = data.Length;
            r.contentType = info.ContentType;
            r.width = info.Width;
            r.height = info.Height;
            r.Data = data;
        }
        public void EnforceTotal()
        {
            if (totalBytes <= SignLimits.MaxTotalBytes) return;
            // Two passes over id order: stored images on non-alive records go first, then alive
            // ones, stopping once under the cap. The records stay, marked Evicted.
            foreach (bool aliveFirst in new[] { false, true })
                foreach (SignEntry r in records)
                {
                    if (totalBytes <= SignLimits.MaxTotalBytes) return;
                    if (r.image != Sign.ImageStored || (r.state == Sign.StateAlive) != aliveFirst) continue;
                    ReleaseTheBytes(r);
                    r.image = Sign.ImageEvicted;
                    Stats.Evicted++;
                }
        }

        public int Prune(long now)
        {
            // Destroyed records older than DestroyedKeepSec, timed from destroyedAt or from ts
            // when that is 0, are listed first because Forget changes the list.
            List<SignEntry> ghosts = records.Where(r => r.state == Sign.StateDestroyed && now - (r.destroyedAt > 0 ? r.destroyedAt : r.ts) > SignLimits.DestroyedKeepSec).ToList();
            foreach (SignEntry r in ghosts) Forget(r);
            return ghosts.Count;
        }
    }
}
