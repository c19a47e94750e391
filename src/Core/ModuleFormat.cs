/*
 * Stores a storage module as checksummed pages. ModuleFormat encodes one page: a native inventory
 * blob plus a durability value per stack. ModulePages holds a tier's worth of page blobs together
 * with a manifest of their SHA-256 digests. A change runs Next to build a new revision that reuses
 * unchanged page arrays, then Write to emit changed pages before publishing the manifest. Loading
 * runs Read, which fetches the pages, rebuilds the manifest and compares it byte for byte, and
 * ReadPage decodes page contents only on demand.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace RunicStorage.Core
{
    /// <summary>
    /// Thrown only for size limits, so callers can tell an oversized module apart from corrupt
    /// data, which raises InvalidDataException.
    /// </summary>
    public sealed class ModuleTooLargeException : IOException
    {
        public ModuleTooLargeException() : base("Module exceeds the serialized size limit.") { }
    }

    public sealed class ModuleFormat
    {
        /// <summary>
        /// Width is the number of slot columns per row, so a page of PageSlots holds four rows.
        /// </summary>
        public const int Width = 32;
        public const int PageSlots = 128;

        /// <summary>
        /// Upper bound for one encoded page, digest included.
        /// </summary>
        public const int Limit = 48 * 1024;

        /// <summary>
        /// The required first int32 of every native inventory blob. A blob with another value is
        /// refused, not converted.
        /// </summary>
        public const int ItemVersion = 110;
        const int Magic = 0x31534D52;

        const int DigestBytes = 32;

        public int Tier { get; }

        public long Revision { get; }

        /// <summary>
        /// The row count of the whole module, not of this page. Tier 1 has 128/32 = 4 rows and tier
        /// 6 has 4096/32 = 128.
        /// </summary>
        public int Rows { get { return Rules.GetTier(Tier).BackingSlots / Width; } }

        public byte[] Native { get; }

        public float[] Durability { get; }

        /// <summary>
        /// The arrays are kept without copying. The size check runs first, so an oversized blob
        /// always raises ModuleTooLargeException. The blob needs at least six bytes: an int32 equal
        /// to ItemVersion, then a uint16 stack count that must equal durability's length and be at
        /// most 128.
        /// </summary>
        public ModuleFormat(int tier, long revision, byte[] native, float[] durability)
        {
            if (native.Length > Limit) { throw new ModuleTooLargeException(); }
            if (tier < 1 || tier > Rules.Tiers.Count || revision < 0 ||
                native.Length < 6 || BitConverter.ToInt32(native, 0) != ItemVersion ||
                BitConverter.ToUInt16(native, 4) != durability.Length || durability.Length > PageSlots)
            {
                throw new InvalidDataException("Invalid module data or unsupported native inventory version.");
            }
            foreach (float value in durability)
            {
                // Every durability must be finite and within ±21,000,000.
                if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 21000000f)
                {
                    throw new InvalidDataException("Invalid item durability.");
                }
            }
            Tier = tier;
            Revision = revision;
            Native = native;
            Durability = durability;
        }

        public byte[] Encode()
        {
            // The layout is little-endian: an int32 format tag, the tier byte, the int64 revision,
            // the int32 blob length, the blob, one float per stack, and then the SHA-256 of all
            // preceding bytes. For example, a 6-byte blob with no stacks gives a 23-byte body and
            // 55 bytes in total.
            int body = 4 + 1 + 8 + 4 + Native.Length + Durability.Length * 4;
            if (body + DigestBytes > Limit) { throw new ModuleTooLargeException(); }
            byte[] buffer = new byte[body + DigestBytes];
            // The stream writes into this exact-size array and cannot grow it, so the body size
            // and the written fields must agree.
            using (MemoryStream stream = new MemoryStream(buffer))
            using (BinaryWriter writer = new BinaryWriter(stream))
            using (SHA256 sha = SHA256.Create())
            {
                writer.Write(Magic);
                writer.Write((byte)Tier);
                writer.Write(Revision);
                writer.Write(Native.Length);
                writer.Write(Native);
                foreach (float value in Durability) { writer.Write(value); }
                writer.Write(sha.ComputeHash(buffer, 0, body));
            }
            return buffer;
        }

        /// <summary>
        /// The digest is checked over the whole body before any field is parsed. The smallest body
        /// is 23 bytes: 17 header bytes plus a 6-byte blob.
        /// </summary>
        public static ModuleFormat Decode(byte[] buffer)
        {
            int body = buffer.Length - DigestBytes;
            if (buffer.Length > Limit || body < 23) { throw new InvalidDataException("Invalid module length."); }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(buffer, 0, body);
                for (int i = 0; i < hash.Length; i++) if (hash[i] != buffer[body + i]) { throw new InvalidDataException("Module checksum mismatch."); }
            }
            // The reader is limited to the body, so it can never run into the digest.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer, 0, body, false)))
            {
                if (reader.ReadInt32() != Magic) { throw new InvalidDataException("Unknown module format."); }
                int tier = reader.ReadByte();
                long revision = reader.ReadInt64();
                int nativeByteCount = reader.ReadInt32();
                // Keeps the blob inside the body after the 17 header bytes.
                if (nativeByteCount < 6 || nativeByteCount > body - 17) { throw new InvalidDataException("Bad inventory length."); }
                byte[] native = reader.ReadBytes(nativeByteCount);
                int stacks = BitConverter.ToUInt16(native, 4);
                // The body must be exactly the header, the blob and four bytes per stack. For
                // example, a 106-byte blob naming 3 stacks needs a 135-byte body. The constructor
                // then rechecks the tier, version and durability values.
                if (body != 4 + 1 + 8 + 4 + nativeByteCount + stacks * 4) { throw new InvalidDataException("Bad stack count."); }
                float[] durability = new float[stacks];
                for (int i = 0; i < stacks; i++) { durability[i] = reader.ReadSingle(); }
                return new ModuleFormat(tier, revision, native, durability);
            }
        }
    }

    /// <summary>
    /// Page arrays are shared between revisions but never modified here. Bytes that come in through
    /// Next or Read, and bytes handed out by Write, are copied.
    /// </summary>
    public sealed class ModulePages
    {
        public int Tier { get; }
        public long Revision { get; }
        public int Count { get { return pages.Length; } }
        /// <summary>
        /// Decodes every page on first use and caches the sum. Empty pages count zero, and a
        /// damaged page throws from here.
        /// </summary>
        public int StackCount
        {
            get
            {
                if (stackCount >= 0) { return stackCount; }
                int total = 0;
                for (int i = 0; i < Count; i++) { total += ReadPage(i)?.Durability.Length ?? 0; }
                return stackCount = total;
            }
        }
        public int Rows { get { return Rules.GetTier(Tier).BackingSlots / ModuleFormat.Width; } }
        public int Size { get; }
        public string Fingerprint { get; }
        /// <summary>
        /// Bound on the manifest and all pages together.
        /// </summary>
        public const int Limit = 384 * 1024;
        const int Magic = 0x32534D52;
        const int DigestBytes = 32;
        /// <summary>
        /// Header prefix: an int32 format tag, the tier byte and the int64 revision.
        /// </summary>
        const int Prefix = 13;
        readonly byte[][] pages;
        /// <summary>
        /// Manifest bytes: the prefix, one digest per page (all zero for an empty page), then a
        /// digest of everything before it. Tier 1 gives 13 + 2*32 = 77 bytes.
        /// </summary>
        readonly byte[] manifest;

        /// <summary>
        /// Four rows of 32 make one 128-slot page, so row 9 lies on page 2.
        /// </summary>
        public static int Page(int row) { return row / 4; }

        /// <summary>
        /// Pages double with each tier: tier 1 has 1 and tier 6 has 4096/128 = 32.
        /// </summary>
        public static int CountFor(int tier)
        {
            return Rules.GetTier(tier).BackingSlots / Rules.ModulePageSlots;
        }

        /// <summary>
        /// Stays -1 until StackCount computes the total.
        /// </summary>
        int stackCount = -1;

        /// <summary>
        /// Builds the manifest from the pages without decoding them. Size counts the manifest and
        /// every page, so tier 1 with one empty page is 77. The fingerprint is the manifest's final
        /// digest, so it changes with the tier, the revision or any page's bytes.
        /// </summary>
        ModulePages(int tier, long revision, byte[][] pages)
        {
            if (tier < 1 || tier > Rules.Tiers.Count || revision < 0 || pages.Length != CountFor(tier)) { throw new InvalidDataException("Invalid module manifest."); }
            Tier = tier;
            Revision = revision;
            this.pages = pages;
            manifest = new byte[Prefix + (pages.Length + 1) * DigestBytes];
            int size = manifest.Length;
            using (MemoryStream stream = new MemoryStream(manifest))
            using (BinaryWriter writer = new BinaryWriter(stream))
            using (SHA256 sha = SHA256.Create())
            {
                writer.Write(Magic); writer.Write((byte)tier); writer.Write(revision);
                foreach (byte[] page in pages)
                {
                    if (page.Length > ModuleFormat.Limit) { throw new ModuleTooLargeException(); }
                    size += page.Length;
                    writer.Write(page.Length == 0 ? new byte[DigestBytes] : sha.ComputeHash(page));
                }
                writer.Write(sha.ComputeHash(manifest, 0, manifest.Length - DigestBytes));
            }
            if (size > Limit) { throw new ModuleTooLargeException(); }
            Size = size;
            Fingerprint = Convert.ToBase64String(manifest, manifest.Length - DigestBytes, DigestBytes);
        }

        public static ModulePages Empty() { return new ModulePages(1, 0, new[] { Array.Empty<byte>() }); }

        public ModulePages Next(int tier, Func<int, byte[]> encodeChanged)
        {
            // The tier may stay or rise by exactly one. encodeChanged is called once for each
            // index of the new tier: null keeps the current page (or an empty one beyond the old
            // count), an empty array clears the page, and anything else is copied in. Kept pages
            // keep their array, and Write and SamePage rely on that. An overflowing revision
            // throws.
            if (tier < Tier || tier > Tier + 1 || tier > Rules.Tiers.Count) { throw new InvalidDataException("Cannot skip or shrink a storage tier."); }
            byte[][] next = new byte[CountFor(tier)][];
            for (int i = 0; i < next.Length; i++)
            {
                byte[] changed = encodeChanged(i);
                next[i] = changed == null ? i < Count ? pages[i] : Array.Empty<byte>() :
                    changed.Length == 0 ? Array.Empty<byte>() : (byte[])changed.Clone();
            }
            return new ModulePages(tier, checked(Revision + 1), next);
        }

        /// <summary>
        /// An out-of-range index or a null older gives false. Identical array references skip the
        /// byte comparison.
        /// </summary>
        public bool SamePage(int index, ModulePages older) { return older != null && index >= 0 && index < Count && index < older.Count && (pages[index] == older.pages[index] || Equal(older.pages[index], pages[index])); }

        /// <summary>
        /// A page may come from an earlier revision and a lower tier, because Next carries
        /// unchanged pages forward, but never from a later one. Its index must also exist at the
        /// tier it claims: a page tagged tier 1 at index 1 is rejected, since tier 1 has a single
        /// page.
        /// </summary>
        public ModuleFormat ReadPage(int index)
        {
            if (pages[index].Length == 0) { return null; }
            ModuleFormat page = ModuleFormat.Decode(pages[index]);
            if (page.Revision > Revision || page.Tier > Tier || index >= CountFor(page.Tier)) { throw new InvalidDataException("Page belongs to a different revision or grid."); }
            return page;
        }

        public static ModulePages Read(byte[] manifest, Func<int, byte[]> read)
        {
            // 45 bytes is the smallest manifest (tier 1 is 77), so the tier byte can be read
            // safely. The exact length for that tier is checked next.
            if (manifest.Length < Prefix + DigestBytes || BitConverter.ToInt32(manifest, 0) != Magic) { throw new InvalidDataException("Unknown module format."); }
            int tier = manifest[4];
            if (tier < 1 || tier > Rules.Tiers.Count || manifest.Length != Prefix + (CountFor(tier) + 1) * DigestBytes) { throw new InvalidDataException("Invalid module tier or manifest length."); }
            byte[][] pages = new byte[CountFor(tier)][];
            for (int i = 0; i < pages.Length; i++)
            {
                // A missing page reads as empty, and it then matches only a manifest that recorded
                // an all-zero digest at that index.
                byte[] page = read(i) ?? Array.Empty<byte>();
                if (page.Length > ModuleFormat.Limit) { throw new InvalidDataException("Oversized module page."); }
                pages[i] = (byte[])page.Clone();
            }
            ModulePages result = new ModulePages(tier, BitConverter.ToInt64(manifest, 5), pages);
            // Rebuilding the manifest from the fetched pages and comparing every byte catches any
            // page that is absent, altered or from another revision. It also catches any change to
            // the manifest itself.
            if (!Equal(manifest, result.manifest)) { throw new InvalidDataException("Missing, stale or damaged module page."); }
            return result;
        }

        static bool Equal(byte[] a, byte[] b)
        {
            // A null first argument counts as an empty array. b must not be null.
            if (a == null) { return b.Length == 0; }
            if (a.Length != b.Length) { return false; }
            for (int i = 0; i < a.Length; i++) { if (a[i] != b[i]) { return false; } }
            return true;
        }

        public bool Matches(byte[] manifest, Func<int, byte[]> read)
        {
            // Compares bytes only, without decoding or hashing. A null page from read counts as
            // empty.
            if (!Equal(manifest, this.manifest)) { return false; }
            for (int i = 0; i < Count; i++) { if (!Equal(read(i), pages[i])) { return false; } }
            return true;
        }

        /// <summary>
        /// Walks the indexes of both revisions and treats a missing side as empty. A page is
        /// written only when its array differs from the previous one and they are not both empty,
        /// so pages that Next carried forward are not rewritten. The manifest is published last,
        /// because Read rejects a manifest whose pages are not yet stored.
        /// </summary>
        public void Write(ModulePages previous, Action<int, byte[]> write, Action<byte[]> publish)
        {
            for (int i = 0, total = Math.Max(Count, previous != null ? previous.Count : 0); i < total; i++)
            {
                byte[] old = previous != null && i < previous.Count ? previous.pages[i] : Array.Empty<byte>();
                byte[] now = i < Count ? pages[i] : Array.Empty<byte>();
                if (old != now && (old.Length != 0 || now.Length != 0)) { write(i, (byte[])now.Clone()); }
            }
            publish((byte[])manifest.Clone());
        }
    }
}
