/*
 * Records which storage provider, filename and actor a save request belongs to, and checks later
 * save results against that record. Supported and CloudFits decide whether a request may go ahead,
 * then Matches and Confirms test a finished write.
 */
using System;
using System.Text;

namespace RunicStorage.Friends {
  // Where a save goes and who asked for it; a save is confirmed only when the
  // written bytes equal the live ones and carry the request's receipt.
  readonly struct SaveTarget {
    internal readonly FileHelpers.FileSource Provider;
    internal readonly string Filename;
    internal readonly long Actor;

    internal SaveTarget(FileHelpers.FileSource source, string filename, long actor) {
      Provider = source;
      Filename = filename;
      Actor = actor;
    }

    /// <summary>
    /// Local is always allowed, and Cloud only when cloudReady is true, because &amp;&amp; binds
    /// tighter than ||.
    /// </summary>
    internal static bool Supported(FileHelpers.FileSource source, bool cloudReady) {
      return source == FileHelpers.FileSource.Local || source == FileHelpers.FileSource.Cloud && cloudReady;
    }

    // One file up to 1 MiB, and five files up to 50 MiB in all.
    internal static bool CloudFits(string path, Func<FileHelpers.FileSource, ulong, int, string[], bool> exceeds) {
      return !string.IsNullOrEmpty(path)
        && !exceeds(FileHelpers.FileSource.Cloud, 1048576ul, 1, new[] { path })
        && !exceeds(FileHelpers.FileSource.Cloud, 52428800ul, 5, null);
    }

    internal bool Matches(FileHelpers.FileSource source, string filename, long actor) {
      // An actor of 0 never matches, and filenames compare ordinally, so case must agree exactly.
      return actor != 0L && Actor == actor && source == Provider && !string.IsNullOrEmpty(filename)
        && string.Equals(filename, Filename, StringComparison.Ordinal);
    }

    internal bool Confirms(FileHelpers.FileSource source, string filename, long actor, Guid receipt, byte[] saved, byte[] live) {
      if (!Matches(source, filename, actor) || saved == null || live == null || receipt == Guid.Empty
        || !saved.AsSpan().SequenceEqual(live)) return false;
      // The receipt is searched for as its 32 hex digits without hyphens (the "N" format), encoded
      // as ASCII, anywhere in the saved bytes.
      return saved.AsSpan().IndexOf(Encoding.ASCII.GetBytes(receipt.ToString("N"))) >= 0;
    }
  }
}
