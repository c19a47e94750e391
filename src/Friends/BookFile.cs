/*
 * Persists the shrine ledger, a Book of shelves keyed by Guid plus one receipt per paying actor,
 * as a binary file named after the core id and sealed with a trailing SHA-256. A change is checked
 * by Stage against the current book and written as a pending file, which Finish then swaps in with
 * File.Replace, keeping the prior book as the .old archive, or deletes. A paying client first
 * records its order as a per-actor .wait intent through Remember, and Forget removes it once
 * acknowledged. After an interruption, Reconcile uses RecoveryBase and Apply to rebuild the
 * committed result and finish it. Every file is written under a .new name and then moved, so
 * readers see either no file or a complete one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using RunicStorage.Core;

namespace RunicStorage.Friends
{
    // Both authoritative pages and candidate orders use this persisted form.
    // Only one transition may be unresolved; the old book remains an archive.
    internal sealed class BookFile
    {
        /// <summary>
        /// Intent marks records read from .wait files; LegacyIntent is an intent file that carries
        /// the snapshot magic and is accepted only on recovery reads.
        /// </summary>
        internal enum RecordKind { Snapshot = 0, Intent = 1, LegacyIntent = 2 }
        /// <summary>
        /// Version identifies this revision and Previous the revision it was derived from; Player
        /// and Moved describe the order that produced it, and Receipts maps each paying actor to
        /// the Version of its latest paying order.
        /// </summary>
        internal sealed class Book
        {
            internal RecordKind Kind;
            internal Guid Version;
            internal Guid Previous;
            internal long Player;
            internal int Moved;
            internal readonly Dictionary<Guid, ModulePages> Shelves = new Dictionary<Guid, ModulePages>();
            internal readonly Dictionary<long, Guid> Receipts = new Dictionary<long, Guid>();
            internal Guid Stamp(long actor)
            {
                Guid value; return Receipts.TryGetValue(actor, out value) ? value : Guid.Empty;
            }
            /// <summary>
            /// A new actor fits only while fewer than 128 receipts exist; at 128 only an actor
            /// already present may be overwritten. Example: with 128 receipts, actor 5 already
            /// listed gives true and an unlisted actor 9 gives false. Actor 0 is never accepted.
            /// </summary>
            internal bool CanRecord(long actor)
            {
                return actor != 0 && (Receipts.Count < MaxReceipts || (Receipts.Count == MaxReceipts && Receipts.ContainsKey(actor)));
            }
            /// <summary>
            /// Both dictionaries are new, so adding or removing entries on the copy leaves this
            /// book's entries alone; the ModulePages values are carried over as they are.
            /// </summary>
            internal Book Copy()
            {
                Book b = new Book { Kind = Kind, Version = Version, Previous = Previous, Player = Player, Moved = Moved };
                foreach (KeyValuePair<Guid, ModulePages> p in Shelves) b.Shelves.Add(p.Key, p.Value);
                foreach (KeyValuePair<long, Guid> r in Receipts) b.Receipts.Add(r.Key, r.Value);
                return b;
            }
            /// <summary>
            /// The successor keeps this book's shelves and receipts, chains Previous to this
            /// Version, and stamps the actor's receipt only for a paying order; orders with zero
            /// moved, such as attach and detach, leave receipts untouched.
            /// </summary>
            internal Book Next(Guid ticket, long actor, int moved)
            {
                if (ticket == Guid.Empty || Version == ticket || actor == 0 || moved < 0)
                    throw new InvalidDataException("Invalid order.");
                if (moved > 0 && !CanRecord(actor)) throw new InvalidDataException("No free character receipt.");
                Book b = Copy();
                b.Version = ticket; b.Previous = Version; b.Player = actor; b.Moved = moved;
                if (moved > 0) b.Receipts[actor] = ticket;
                return b;
            }
        }

        /// <summary>
        /// These caps bound both Encode and Decode, so a book that exceeds them can neither be
        /// written nor read.
        /// </summary>
        internal const int MaxModules = 32, MaxReceipts = 128;
        private const int Magic = 0x31465352, IntentMagic = 0x32495352;
        private const int MaxSize = 16 * 1024 * 1024, HashBytes = 32;
        private readonly string file, pending;
        private readonly long world;
        private readonly Guid core;
        /// <summary>
        /// Holds the raw bytes and decoded book of the last two distinct main or pending files, so
        /// repeated reads of an unchanged file skip hashing and parsing.
        /// </summary>
        private Tuple<byte[], Book> currentRead, previousRead;

        /// <summary>
        /// A leftover .new counts as waiting too, so a half-written stage also blocks Current until
        /// it is resolved.
        /// </summary>
        internal bool Waiting { get { return File.Exists(pending) || File.Exists(pending + ".new"); } }
        internal bool Exists { get { return File.Exists(file); } }
        internal BookFile(string folder, long worldId, Guid coreId)
        {
            if (worldId == 0 || coreId == Guid.Empty || !Directory.Exists(folder)) throw new InvalidDataException("Invalid world.");
            CheckPlain(folder);
            world = worldId; core = coreId;
            file = Path.Combine(folder, core.ToString("N") + ".rsf");
            pending = file + ".pending";
        }

        /// <summary>
        /// Any reparse point, such as a symbolic link or junction, is refused for the folder, every
        /// book read and the archive before it is replaced.
        /// </summary>
        private static void CheckPlain(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Unexpected linked storage.");
        }
        private static void WriteBytes(BinaryWriter writer, byte[] block)
        {
            writer.Write(block.Length); writer.Write(block);
        }
        /// <summary>
        /// The length is checked against the caller's cap and the bytes still left before reading,
        /// so a bad length fails without a large allocation.
        /// </summary>
        private static byte[] ReadBytes(BinaryReader reader, int max)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > max || length > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException("Invalid page size.");
            byte[] block = reader.ReadBytes(length);
            if (block.Length != length) throw new EndOfStreamException();
            return block;
        }

        /// <summary>
        /// Layout: magic, world, core, version, previous, player, moved, shelf count, receipt
        /// count, receipts sorted by actor, then shelves sorted by id, each as id, header block,
        /// part count and part blocks, followed by a SHA-256 of all preceding bytes. Sorting makes
        /// equal books encode to equal bytes, which Reconcile relies on when it compares a staged
        /// book with a recomputed one.
        /// </summary>
        internal byte[] Encode(Book book)
        {
            if (book.Shelves.Count > MaxModules || book.Receipts.Count > MaxReceipts || book.Version == Guid.Empty)
                throw new InvalidDataException("Book scope.");
            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory))
            {
                writer.Write(book.Kind == RecordKind.Intent ? IntentMagic : Magic);
                writer.Write(world); writer.Write(core.ToByteArray());
                writer.Write(book.Version.ToByteArray()); writer.Write(book.Previous.ToByteArray());
                writer.Write(book.Player); writer.Write(book.Moved);
                writer.Write(book.Shelves.Count); writer.Write(book.Receipts.Count);
                foreach (KeyValuePair<long, Guid> receipt in book.Receipts.OrderBy(x => x.Key))
                {
                    writer.Write(receipt.Key);
                    writer.Write(receipt.Value.ToByteArray());
                }
                foreach (KeyValuePair<Guid, ModulePages> pair in book.Shelves.OrderBy(x => x.Key))
                {
                    writer.Write(pair.Key.ToByteArray());
                    byte[][] parts = new byte[pair.Value.Count][];
                    // The header callback writes straight into the stream during Write while parts
                    // are collected, so the header block comes before the part count; parts never
                    // supplied are written as empty blocks.
                    pair.Value.Write(null, (i, b) => parts[i] = b, h => WriteBytes(writer, h));
                    writer.Write(parts.Length);
                    foreach (byte[] p in parts) WriteBytes(writer, p ?? new byte[0]);
                }
                writer.Flush();
                // The body is capped so that body plus the 32-byte hash stays within MaxSize.
                if (memory.Length > MaxSize - HashBytes) throw new IOException("Book too large.");
                using (SHA256 hash = SHA256.Create())
                { writer.Write(hash.ComputeHash(memory.GetBuffer(), 0, (int)memory.Length)); return memory.ToArray(); }
            }
        }
        /// <summary>
        /// Intent files bypass the cache. A cache hit returns a copy so callers can edit it freely,
        /// and a miss pushes the newer entry down, keeping only two.
        /// </summary>
        private Book ReadAt(string path, bool intent = false)
        {
            CheckPlain(path);
            long length = new FileInfo(path).Length;
            // 112 bytes is the smallest valid book: an 80-byte header with no receipts or shelves
            // plus the 32-byte hash.
            if (length < 8 + 16 + 16 + 16 + 8 + 4 + 4 + 4 + 4 + HashBytes || length > MaxSize) throw new InvalidDataException("Invalid book size.");
            byte[] data = File.ReadAllBytes(path);
            if (intent) return Decode(data, intent: true, allowLegacy: true);
            Tuple<byte[], Book> current = currentRead;
            if (current != null && data.SequenceEqual(current.Item1)) return current.Item2.Copy();
            Tuple<byte[], Book> previous = previousRead;
            if (previous != null && data.SequenceEqual(previous.Item1)) return previous.Item2.Copy();
            Book book = Decode(data);
            previousRead = currentRead;
            currentRead = new Tuple<byte[], Book>(data, book.Copy());
            return book;
        }
        internal Book Decode(byte[] data, bool intent = false, bool allowLegacy = false)
        {
            long length = data.Length;
            if (length < 8 + 16 + 16 + 16 + 8 + 4 + 4 + 4 + 4 + HashBytes || length > MaxSize) throw new InvalidDataException("Invalid book size.");
            using (SHA256 hash = SHA256.Create())
            {
                // The hash is checked before any field is parsed, so a truncated or altered file
                // fails here with a checksum error.
                if (!hash.ComputeHash(data, 0, data.Length - HashBytes).AsSpan().SequenceEqual(data.AsSpan(data.Length - HashBytes)))
                    throw new InvalidDataException("Book checksum mismatch.");
            }
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data, 0, data.Length - HashBytes, false)))
            {
                int magic = reader.ReadInt32();
                // A legacy intent is an intent read whose magic is the snapshot one; it is allowed
                // only when the caller sets both flags.
                bool legacyIntent = intent && allowLegacy && magic == Magic;
                if (!legacyIntent && magic != (intent ? IntentMagic : Magic)) throw new InvalidDataException("Unexpected book or payment version.");
                if (reader.ReadInt64() != world || new Guid(reader.ReadBytes(16)) != core)
                    throw new InvalidDataException("Book belongs to another world or core.");
                Book book = new Book
                {
                    Version = new Guid(reader.ReadBytes(16)),
                    Previous = new Guid(reader.ReadBytes(16)),
                    Player = reader.ReadInt64(),
                    Moved = reader.ReadInt32()
                };
                if (intent) book.Kind = legacyIntent ? RecordKind.LegacyIntent : RecordKind.Intent;
                int shelfCount = reader.ReadInt32(), receipts = reader.ReadInt32();
                if (receipts < 0 || receipts > MaxReceipts) throw new InvalidDataException("Invalid receipt count.");
                for (int r = 0; r < receipts; r++)
                {
                    long actor = reader.ReadInt64(); Guid ticket = new Guid(reader.ReadBytes(16));
                    if (actor == 0 || ticket == Guid.Empty || book.Receipts.ContainsKey(actor))
                        throw new InvalidDataException("Invalid receipt.");
                    book.Receipts.Add(actor, ticket);
                }
                // The first book, with no Previous, must have no shelves and no player, as Create
                // writes it; every later revision must name the player whose order produced it.
                if (shelfCount < 0 || shelfCount > MaxModules || book.Version == Guid.Empty || book.Version == book.Previous
                    || book.Moved < 0 || (book.Previous == Guid.Empty ? shelfCount != 0 || book.Player != 0 : book.Player == 0))
                    throw new InvalidDataException("Invalid book revision.");
                for (int s = 0; s < shelfCount; s++)
                {
                    Guid id = new Guid(reader.ReadBytes(16));
                    // Shelf ids must be nonzero, unique and different from the core id that names
                    // the book.
                    if (id == Guid.Empty || id == core || book.Shelves.ContainsKey(id)) throw new InvalidDataException("Invalid shelf.");
                    byte[] header = ReadBytes(reader, 2048);
                    int pageCount = reader.ReadInt32();
                    // The page count must fit what the highest tier allows; each header block is
                    // capped at 2048 bytes and each page at 49152.
                    if (pageCount < 1 || pageCount > ModulePages.CountFor(Rules.Tiers.Count)) throw new InvalidDataException("Invalid page count.");
                    byte[][] parts = new byte[pageCount][];
                    for (int i = 0; i < pageCount; i++) parts[i] = ReadBytes(reader, ModuleFormat.Limit);
                    ModulePages module = ModulePages.Read(header, i => i < pageCount ? parts[i] : null);
                    if (module.Count != pageCount) throw new InvalidDataException("Inconsistent shelf.");
                    _ = module.StackCount;
                    book.Shelves.Add(id, module);
                }
                // Every byte before the hash must be consumed, so extra data after the last shelf
                // rejects the book.
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing book data.");
                return book;
            }
        }
        /// <summary>
        /// CreateNew fails if the path already exists, so a leftover file from an interrupted write
        /// stops a new write instead of being overwritten; Flush(true) pushes the data to disk
        /// before any rename.
        /// </summary>
        private static void WriteNew(string path, byte[] data)
        {
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(data, 0, data.Length); stream.Flush(true); }
        }
        /// <summary>
        /// Refuses when a book, a pending order or an archive already exists, so only a fresh core
        /// gets an empty first book.
        /// </summary>
        internal Book Create()
        {
            if (Waiting || Exists || File.Exists(file + ".old")) throw new IOException("Book already exists.");
            WriteNew(file, Encode(new Book { Version = Guid.NewGuid() })); return Current();
        }
        internal Book Current()
        {
            if (Waiting) throw new IOException("Unresolved order.");
            return ReadAt(file);
        }
        private string IntentPath(long actor)
        {
            if (actor == 0) throw new InvalidDataException("Missing actor.");
            return Path.Combine(Path.GetDirectoryName(file),
                actor.ToString(CultureInfo.InvariantCulture) + "-" + core.ToString("N") + ".wait");
        }
        /// <summary>
        /// Only a paying order is recorded: its changed shelves must number exactly Moved, its
        /// player's receipt must equal its own Version, and no earlier intent may still exist for
        /// that actor. Returns the exact bytes written to the .wait file.
        /// </summary>
        internal byte[] Remember(Book delta)
        {
            string path = IntentPath(delta.Player);
            if (delta.Moved < 1 || delta.Shelves.Count != delta.Moved || delta.Stamp(delta.Player) != delta.Version
                || delta.Previous == Guid.Empty || File.Exists(path))
                throw new IOException("Unsettled order.");
            Book record = delta.Copy(); record.Kind = RecordKind.Intent;
            byte[] data = Encode(record);
            WriteNew(path + ".new", data); File.Move(path + ".new", path);
            return data;
        }
        /// <summary>
        /// Returns null when the actor has no intent; a leftover .new means the intent write was
        /// cut short and is refused rather than ignored.
        /// </summary>
        internal Book Remembered(long actor)
        {
            string path = IntentPath(actor);
            if (File.Exists(path + ".new")) throw new IOException("Incomplete client intent.");
            if (!File.Exists(path)) return null;
            Book remembered = ReadAt(path, true);
            if (remembered.Player != actor || remembered.Moved < 1 || remembered.Moved != remembered.Shelves.Count
                || remembered.Stamp(actor) != remembered.Version)
                throw new InvalidDataException("Mismatched client intent.");
            return remembered;
        }
        /// <summary>
        /// The intent is deleted only when its Version matches the acknowledged ticket; an empty
        /// ticket or a missing intent throws.
        /// </summary>
        internal void Forget(long actor, Guid ticket)
        {
            Book stored = ticket == Guid.Empty ? null : Remembered(actor);
            if (stored == null || stored.Version != ticket) throw new IOException("Unexpected acknowledgement.");
            File.Delete(IntentPath(actor));
        }
        /// <summary>
        /// Returns the book that recovery starts from. If the book already sits at the payment's
        /// Version with the same player, previous, moved count and shelf fingerprints, nothing is
        /// pending, and the character's stamp is that Version, the payment is already committed and
        /// that book is returned. Otherwise the book must sit at the payment's Previous; when the
        /// character's stamp is not the payment's Version, nothing may be pending and the book's
        /// receipt for the actor must equal the stamp.
        /// </summary>
        internal Book RecoveryBase(long actor, Guid stamp, Book delta)
        {
            if (actor == 0 || delta.Player != actor || delta.Stamp(actor) != delta.Version
                || delta.Moved < 1 || delta.Shelves.Count != delta.Moved) throw new InvalidDataException("Foreign recovery.");
            Book prior = ReadAt(file);
            if (prior.Version == delta.Version && !Waiting && prior.Stamp(actor) == stamp && stamp == delta.Version
                && prior.Player == actor && prior.Previous == delta.Previous && prior.Moved == delta.Moved
                && delta.Shelves.All(kv => prior.Shelves.TryGetValue(kv.Key, out ModulePages p) && p.Fingerprint == kv.Value.Fingerprint))
                return prior;
            if (prior.Version != delta.Previous || (stamp != delta.Version && (Waiting || prior.Stamp(actor) != stamp)))
                throw new IOException("Character and book checkpoints disagree.");
            return prior;
        }
        /// <summary>
        /// The delta keeps only the shelves whose fingerprint changed between the two views, plus
        /// latest's header and receipts; both views must hold the same shelves and at least one
        /// must differ.
        /// </summary>
        internal static Book Difference(Book visible, Book latest)
        {
            if (visible.Kind != RecordKind.Snapshot || latest.Kind != RecordKind.Snapshot
                || visible.Shelves.Count != latest.Shelves.Count || visible.Version == latest.Version)
                throw new InvalidDataException("Incompatible live views.");
            Book delta = latest.Copy();
            foreach (KeyValuePair<Guid, ModulePages> old in visible.Shelves)
            {
                ModulePages now;
                if (!latest.Shelves.TryGetValue(old.Key, out now)) throw new InvalidDataException("Shrine set changed during reading.");
                if (old.Value.Fingerprint == now.Fingerprint) delta.Shelves.Remove(old.Key);
            }
            if (delta.Shelves.Count == 0) throw new InvalidDataException("Missing changed shrine.");
            return delta;
        }
        /// <summary>
        /// Rebuilds a full view from an older view plus a paying delta. Each changed shelf must
        /// have a higher revision, a tier no lower, and a stack change its tier allows; unchanged
        /// shelves come from the older view. The viewer's own receipt must be unchanged and no
        /// receipt may be dropped, and the final shelf count must match, so the delta cannot add
        /// shelves.
        /// </summary>
        internal static Book Overlay(Book visible, Book delta, Guid expected, long viewer)
        {
            if (visible.Kind != RecordKind.Snapshot || delta.Kind != RecordKind.Snapshot || expected != visible.Version
                || delta.Version == visible.Version || delta.Shelves.Count == 0 || delta.Player == 0 || delta.Moved < 1
                || delta.Stamp(delta.Player) != delta.Version || delta.Stamp(viewer) != visible.Stamp(viewer)
                || visible.Receipts.Keys.Any(id => !delta.Receipts.ContainsKey(id)))
                throw new InvalidDataException("Wrong live revision.");
            Book overlay = delta.Copy();
            foreach (KeyValuePair<Guid, ModulePages> old in visible.Shelves)
            {
                ModulePages now;
                if (!delta.Shelves.TryGetValue(old.Key, out now))
                { overlay.Shelves.Add(old.Key, old.Value); continue; }
                if (now.Revision <= old.Value.Revision || now.Tier < old.Value.Tier
                    || !Rules.GetTier(now.Tier).AllowsStackCount(old.Value.StackCount, now.StackCount))
                    throw new InvalidDataException("Invalid refreshed shrine.");
            }
            if (overlay.Shelves.Count != visible.Shelves.Count) throw new InvalidDataException("Unknown refreshed shrine.");
            return overlay;
        }
        // Restart recovery applies an interrupted record to its authenticated
        // whole-book base. Its shelves contain the changes leading to Version.
        internal static Book Apply(Book prior, Book delta, long actor)
        {
            if (delta.Previous != prior.Version || delta.Player != actor || delta.Stamp(actor) != delta.Version
                || delta.Moved < 1 || delta.Moved != delta.Shelves.Count) throw new InvalidDataException("Stale payment.");
            // Each shelf must move exactly one revision forward and at most one tier up. Example:
            // a shelf at revision 4, tier 2 accepts revision 5 at tier 2 or 3 and rejects revision
            // 6 or tier 4.
            Book result = prior.Next(delta.Version, actor, delta.Moved);
            foreach (KeyValuePair<Guid, ModulePages> shelf in delta.Shelves)
            {
                ModulePages old;
                if (!prior.Shelves.TryGetValue(shelf.Key, out old) || shelf.Value.Revision != old.Revision + 1
                    || shelf.Value.Tier < old.Tier || shelf.Value.Tier > old.Tier + 1)
                    throw new InvalidDataException("Changed physical shelf.");
                result.Shelves[shelf.Key] = shelf.Value;
            }
            return result;
        }
        /// <summary>
        /// Returns the book as is when the payment is already committed or the character never
        /// stamped it. Otherwise it recomputes the final book and, if a pending order survives,
        /// requires it to encode byte for byte the same as that result before promoting a .new to
        /// pending; with nothing pending it stages the result, then commits either way.
        /// </summary>
        internal Book Reconcile(long actor, Guid stamp, Book delta)
        {
            Book prior = RecoveryBase(actor, stamp, delta);
            if (prior.Version == delta.Version || stamp != delta.Version) return prior;
            Book final = Apply(prior, delta, actor);
            if (Waiting)
            {
                string candidate = pending + ".new";
                // With both the pending file and its .new present, there is no way to tell which
                // one is the interrupted payment, so recovery stops.
                if (File.Exists(pending) && File.Exists(candidate)) throw new IOException("Ambiguous pending states.");
                string source = File.Exists(pending) ? pending : candidate;
                Book old = ReadAt(source);
                if (!Encode(old).SequenceEqual(Encode(final))) throw new IOException("Interrupted payment differs.");
                if (source == candidate) File.Move(candidate, pending);
            }
            else Stage(final, Guid.Empty, Guid.Empty, legacyPayment: delta.Kind == RecordKind.LegacyIntent);
            return Finish(delta.Version, actor, commit: true);
        }
        internal void Stage(Book next)
        {
            Stage(next, Guid.Empty, Guid.Empty);
        }
        /// <summary>
        /// Attaching is allowed only in an order that moves nothing. The shelf is built by raising
        /// an empty module one tier at a time from tier 1; for tier 3 that is Next(2) then Next(3).
        /// Passing the id exempts this shelf from the rule that new shelves must be empty.
        /// </summary>
        internal void Attach(Book next, Guid id, int tier)
        {
            if (id == Guid.Empty || next.Moved != 0 || tier < 1 || tier > Rules.Tiers.Count || next.Shelves.ContainsKey(id))
                throw new InvalidDataException("Invalid physical shrine.");
            ModulePages module = ModulePages.Empty();
            for (int t = 2; t <= tier; t++) module = module.Next(t, _ => null);
            next.Shelves.Add(id, module);
            Stage(next, Guid.Empty, id);
        }
        internal void Detach(Book next, Guid empty)
        {
            Stage(next, empty, Guid.Empty);
        }
        /// <summary>
        /// next must derive from the current Version and must not reuse current's Version or
        /// Previous. Only the shelf named by empty may disappear, and only if every one of its
        /// pages reads null. next's receipts must equal what current.Next would produce for the
        /// same order.
        /// </summary>
        private void Stage(Book next, Guid empty, Guid attached, bool legacyPayment = false)
        {
            Book current = Current();
            if (next.Kind != RecordKind.Snapshot || next.Previous != current.Version || next.Player == 0
                || next.Version == current.Version || next.Version == current.Previous)
                throw new InvalidDataException("Stale order.");
            if (current.Shelves.Keys.Any(key => key != empty && !next.Shelves.ContainsKey(key))) throw new InvalidDataException("Lost shelf.");
            if (empty != Guid.Empty)
            {
                ModulePages removed;
                if (next.Shelves.ContainsKey(empty) || !current.Shelves.TryGetValue(empty, out removed)
                    || Enumerable.Range(0, removed.Count).Any(index => removed.ReadPage(index) != null))
                    throw new InvalidDataException("Only a verified empty shelf may be detached.");
            }
            Dictionary<long, Guid> required = current.Next(next.Version, next.Player, next.Moved).Receipts;
            if (next.Receipts.Count != required.Count || required.Any(pair => next.Stamp(pair.Key) != pair.Value))
                throw new InvalidDataException("Lost actor receipt.");
            // New shelves must be empty unless it is the attached one; changed shelves may move
            // one revision forward and at most one tier up, and must pass the tier's stack check.
            foreach (KeyValuePair<Guid, ModulePages> shelf in next.Shelves)
            {
                ModulePages old;
                if (!current.Shelves.TryGetValue(shelf.Key, out old))
                { if (shelf.Key != attached && shelf.Value.Fingerprint != ModulePages.Empty().Fingerprint) throw new InvalidDataException("Only a new empty shelf can be linked."); continue; }
                if (shelf.Value.Revision != old.Revision || shelf.Value.Fingerprint != old.Fingerprint)
                {
                    if (shelf.Value.Revision != old.Revision + 1 || shelf.Value.Tier < old.Tier || shelf.Value.Tier > old.Tier + 1)
                        throw new InvalidDataException("Stale shelf.");
                    // Historical payments may already exceed the current capacity.
                    if (!legacyPayment && !Rules.GetTier(shelf.Value.Tier).AllowsStackCount(old.StackCount, shelf.Value.StackCount))
                        throw new InvalidDataException("Shrine capacity exceeded.");
                }
            }
            WriteNew(pending + ".new", Encode(next));
            // Both files are read back, so a stage that lost a race with another writer or did not
            // land as written fails before it becomes pending.
            if (ReadAt(pending + ".new").Version != next.Version || ReadAt(file).Version != current.Version)
                throw new IOException("Book changed during preparation.");
            File.Move(pending + ".new", pending);
        }
        /// <summary>
        /// Without a pending file, a commit succeeds only when the book already holds this actor's
        /// ticket, so repeating a finished commit returns the same book. A pending order must carry
        /// the ticket and actor and sit directly on the current Version. Commit swaps it in and
        /// archives the prior book as .old; rollback deletes it. The result is read back to
        /// confirm.
        /// </summary>
        internal Book Finish(Guid ticket, long actor, bool commit)
        {
            if (ticket == Guid.Empty || actor == 0 || File.Exists(pending + ".new")) throw new IOException("Invalid decision.");
            Book current = ReadAt(file);
            if (!File.Exists(pending))
            { if (commit && current.Version == ticket && current.Player == actor) return current; throw new IOException("Unknown decision."); }
            Book staged = ReadAt(pending);
            if (staged.Version != ticket || staged.Player != actor || current.Version != staged.Previous) throw new IOException("Unrelated decision.");
            if (commit)
            {
                if (File.Exists(file + ".old")) CheckPlain(file + ".old");
                File.Replace(pending, file, file + ".old");
            }
            else File.Delete(pending);
            Book result = Current();
            if (result.Version != (commit ? ticket : current.Version)) throw new IOException("Unconfirmed decision.");
            return result;
        }
    }
}
