/*
 * Run executes a commit callback only on the thread that built the gate, only with a fresh ticket
 * from Issue, and never while another commit is running. A successful commit increments Epoch,
 * which invalidates every ticket issued before it, so a change prepared earlier must be prepared
 * again. Any failure calls rollback; if rollback throws, or Stop is called, the gate stays Faulted
 * and no ticket is valid again.
 */
using System;
using System.Threading;

namespace RunicStorage.Core
{
    // Main-thread exclusive commit with single-use tickets and rollback.
    public sealed class TransactionGate
    {
        private readonly int thread = Thread.CurrentThread.ManagedThreadId;
        public bool Busy { get; private set; }
        public bool Faulted { get; private set; }
        public long Epoch { get; private set; }
        private int? profileFrame;
        public void ObserveProfileSave(int frame)
        {
            profileFrame = frame;
        }
        /// <summary>
        /// Example: after a save seen at frame 100, frames 100 and 101 give 0 and 1 and return
        /// true, while frame 99 gives -1, which the unsigned cast turns into 4294967295, so earlier
        /// frames never count.
        /// </summary>
        public bool CrossingSave(int frame)
        {
            // The save frame and the frame right after it count as crossing the save.
            return profileFrame.HasValue && unchecked((uint)(frame - profileFrame.Value)) <= 1U;
        }
        public Ticket Issue() { return new Ticket(this); }
        public void Stop() { Faulted = true; }
        public bool Run(Ticket ticket, Func<bool> commit, Action rollback, Action<Exception> report)
        {
            if (Thread.CurrentThread.ManagedThreadId != thread
                || ticket == null || !ReferenceEquals(ticket.Owner, this) || !ticket.Valid)
                return false;
            // Every ticket spends on its first entry attempt. A rejected or
            // faulted call must not leave the same prepared payment valid.
            ticket.Spent = true;
            if (Busy) return false;
            Busy = true;
            bool ok = false;
            try
            {
                // Faulted is read after the callback returns, so a Stop during commit turns a true
                // result into a rollback and Epoch stays put.
                ok = commit() && !Faulted;
                if (ok) ++Epoch;
                return ok;
            }
            catch (Exception e) { report(e); return false; }
            finally
            {
                try { if (!ok) rollback(); }
                catch (Exception e) { Faulted = true; report(e); }
                finally { Busy = false; }
            }
        }
        public static bool Consistent(string world, string player)
        {
            return string.Equals(world ?? "", player ?? "", StringComparison.Ordinal)
                && (string.IsNullOrEmpty(world) || Guid.TryParseExact(world, "N", out Guid _));
        }

        public sealed class Ticket
        {
            internal readonly TransactionGate Owner;
            internal readonly long Epoch;
            internal bool Spent;
            internal Ticket(TransactionGate owner)
            {
                Owner = owner; Epoch = owner.Epoch;
                // A ticket issued while a commit runs, or from another thread, starts spent and
                // can never pass Run.
                Spent = owner.Busy || Thread.CurrentThread.ManagedThreadId != owner.thread;
            }
            public bool Valid { get { return !Spent && Owner.Epoch == Epoch && !Owner.Faulted; } }
        }
    }
}
