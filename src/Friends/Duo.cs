/*
 * Coordinates shared rune-core storage between a host and its players over a private RPC channel.
 * On the host, one Claim per open lease is kept in claims; bind, open, push and release requests
 * are checked against world objects, wards and one book file per core, and writers are serialized
 * by an on-disk mark file plus a first-come queue of terminal turns. On a player, at most one
 * Grant exists. Its shelf pages are loaded into module nodes in 4 ms slices, the character is
 * saved and re-read before each Push is sent, and the new book is adopted only when Saved returns.
 * Pipe carries every message: it fragments and compresses for remote peers and hands bytes
 * straight to the other inbox for the host's own player. Tick has to run every frame, because it
 * activates the session, maintains connections and drives both ServerTick and ClientTick.
 */
using System;using System.Collections.Generic;using System.Globalization;using System.Linq;using System.IO;using System.IO.Compression;using System.Reflection;using BepInEx.Logging;using HarmonyLib;using RunicStorage.Core;using UnityEngine;
namespace RunicStorage.Friends
{
    /// <summary>
    /// All state is static, so a process holds one world session, one client grant and one host
    /// claim table at a time; Reset clears them when the world changes.
    /// </summary>
    internal static class Duo
    {
        /// <summary>
        /// Each message starts with this op byte and a token string written by Message, and Pump
        /// dispatches on the op. The byte values follow declaration order, so reordering or
        /// inserting members changes the wire format shared by host and players.
        /// </summary>
        private enum Op : byte { Bind, Unbind, Open, Push, Release, Notice, Grant, Saved, Denied, Close, Alive, Keep, Yield, Ready,
            RequestWrite, Permit, Settled, Refresh, Viewed }
        /// <summary>
        /// Sent as one byte in Denied replies and turned into player text by Info. None never goes
        /// on the wire; Reserve and Link return it to mean success. Yielding tells a client to
        /// retry shortly because a station holder was asked to hand over.
        /// </summary>
        private enum Refusal : byte { None, Busy, Range, Missing, Unresolved, Incompatible, NotEmpty, Invalid, Bound, Closed, Full,
            Yielding, CharacterLimit }
        /// <summary>
        /// Terminal leases need a host-granted turn for every action, while Station leases write
        /// whenever idle and hold the core exclusively on the host.
        /// </summary>
        private enum Use:byte{Terminal,Station}
        /// <summary>
        /// The client's single live lease on one core: Accept creates it, LoadGrant fills the
        /// module nodes from it, and Release or FailClient discards it.
        /// </summary>
        private sealed class Grant
        {
            internal RunicNode Core;
            /// <summary>
            /// Null for station leases, which are opened without a lectern.
            /// </summary>
            internal RunicNode Desk;
            /// <summary>
            /// Scan radius sent by the host with the grant; Accept only takes values from 5 to 100,
            /// the same bounds the Range property clamps to.
            /// </summary>
            internal float Range;
            /// <summary>
            /// Deadline used in two phases: while loading it moves 16 s ahead after every page, and
            /// once loaded it is the idle time after which a station lease closes.
            /// </summary>
            internal float Until;
            /// <summary>
            /// Next time ClientTick sends Alive; pings pause while a push awaits its reply.
            /// </summary>
            internal float Ping;
            /// <summary>
            /// Set to 20 s after each host message for this lease; passing it while the channel has
            /// been silent for 15 s ends the lease.
            /// </summary>
            internal float Keep;
            internal bool Yielding;
            /// <summary>
            /// Loading cursor (shelf index into Keys, page within that shelf, inventory being
            /// filled), so LoadGrant can stop in the middle of a shelf and resume on the next tick.
            /// </summary>
            internal int Index;internal int Page;internal Inventory Loading;
            /// <summary>
            /// Shelf ids sorted, so every load walks the shelves in the same order.
            /// </summary>
            internal System.Guid[] Keys;
            /// <summary>
            /// Push built by Submit and held back until FlushTransfer has saved and re-read the
            /// character; it is cleared once sent.
            /// </summary>
            internal ZPackage Outgoing;
            /// <summary>
            /// Profile location captured at Submit; FlushTransfer throws if the active profile no
            /// longer matches it.
            /// </summary>
            internal SaveTarget Target;
            /// <summary>
            /// Effects added through OnSaved; invoked once when Saved arrives and then cleared.
            /// </summary>
            internal Action Confirmed;
            /// <summary>
            /// Reply deadline: 55 s after a terminal action asks for a turn, 40 s after Submit.
            /// </summary>
            internal float ReplyBy;
            internal LiveUpdate Update;
            /// <summary>
            /// Lease token carried by every message for this lease, so replies for an older lease
            /// are ignored.
            /// </summary>
            internal System.Guid Token;
            internal System.Guid CoreId;
            /// <summary>
            /// Id of the pending terminal action. Submit uses it as the new book version, so the
            /// host can tell whether the turn ended in a commit.
            /// </summary>
            internal System.Guid Request;
            /// <summary>
            /// LastSettled is the last action this client finished and reported; Serial counts
            /// action requests, so the host drops duplicates and rejects gaps.
            /// </summary>
            internal System.Guid LastSettled;internal long Serial;
            internal Use Use;
            /// <summary>
            /// Book the host has confirmed; Next is the book pushed but not yet confirmed, and
            /// while it is set, releases and new actions are deferred.
            /// </summary>
            internal BookFile.Book View;
            internal BookFile.Book Next;
            /// <summary>
            /// Asks ClientTick to release as soon as no transfer is pending.
            /// </summary>
            internal bool Closing;
            /// <summary>
            /// Loaded is set when every shelf has been borrowed into its node; Permitted is set
            /// when the host grants the current Request a turn.
            /// </summary>
            internal bool Loaded;internal bool Permitted;
            /// <summary>
            /// True only while FriendTerminal.Perform runs the queued work, including when that
            /// work throws.
            /// </summary>
            internal bool Executing;
            /// <summary>
            /// Any unfinished step (pushed book, requested action or live refresh) makes the grant
            /// Busy, which blocks new actions and the automatic station lease.
            /// </summary>
            internal bool Refreshing=>Update!=null;internal bool Busy=>Next!=null||Request!=System.Guid.Empty||Refreshing;
            /// <summary>
            /// A station may write whenever idle; a terminal only inside Perform with a permit, so
            /// an inventory change made outside that call is refused by Submit through CanStart.
            /// </summary>
            internal bool Writable=>!Closing&&Next==null&&!Refreshing&&(Use==Use.Station||Executing&&Permitted&&Request!=System.Guid.Empty);
            /// <summary>
            /// Nodes whose Items were borrowed from this grant; each one must ReturnStock when the
            /// grant ends.
            /// </summary>
            internal readonly List<RunicNode> Modules=new List<RunicNode>();
        }
        /// <summary>
        /// Wraps a TerminalSession for the UI and turns each action into a request for a host turn.
        /// The work itself runs later, in Perform, once the permit has arrived.
        /// </summary>
        private sealed class FriendTerminal:RunicStorage.UI.IFriendTerminal
        {
            /// <summary>
            /// queued holds the deferred work, and rebased records that a live refresh swapped
            /// inventories under it.
            /// </summary>
            private readonly TerminalSession inner;private readonly Grant owner;bool closed;bool rebased;
            internal FriendTerminal(TerminalSession source,Grant holder){inner=source;owner=holder;}
            /// <summary>
            /// Becomes false once a different grant replaces the one this panel was made for, so a
            /// panel left over from an older lease cannot act.
            /// </summary>
            public bool IsValid=>!closed&&owner==grant&&!owner.Closing&&inner.IsValid;
            public bool Pending=>owner.Busy;
            public string Message{get;private set;}public bool LastSuccess{get;private set;}
            public int Revision{get;private set;}=1;public bool RemoteChange{get;private set;}
            public Snapshot Read(){return inner.Read();}
            /// <summary>
            /// Only bumps Revision so the UI redraws; does nothing while an action is in flight.
            /// </summary>
            public void RequestRefresh(){if(!Pending)Finish(false,null,false);}
            /// <summary>
            /// Marks the grant closing, and ClientTick then releases it once no transfer is
            /// pending.
            /// </summary>
            public void Closed(){closed=true;if(owner==grant)owner.Closing=true;}
            /// <summary>
            /// Publishes an outcome: an explicit notice wins, otherwise a success shows the message
            /// Perform stored. Revision increases each time, so observers can detect a new result.
            /// </summary>
            internal void Finish(bool ok,string notice=null,bool remote=false){Message=notice??(ok?result:"");result=null;RemoteChange=remote;rebased=false;LastSuccess=ok;Revision++;}
            /// <summary>
            /// Rebinds the session only while an action waits for its turn; rebased then turns a
            /// failed outcome into a prompt to select again.
            /// </summary>
            internal void Replace(Inventory previous,BeforeImage current){if(queued!=null){inner.Rebind(previous,current);rebased=true;}}
            /// <summary>
            /// Returns early while an action is queued, so a refresh notice cannot overwrite that
            /// action's result; otherwise it drops the session's cached view and reports a remote
            /// change.
            /// </summary>
            internal void Updated()
            {
                if(queued!=null)return;
                inner.Invalidate();Finish(false,Words.Text("Lager aktualisiert","Storage updated"),true);
            }
            Func<Result> queued;string result;
            /// <summary>
            /// Stores the work, starts a fresh request id with a 55 s reply deadline and a higher
            /// Serial, and asks the host for a turn. The returned Result only says the transfer
            /// started; the real outcome arrives later through Finish.
            /// </summary>
            internal Result Do(Func<Result> work)
            {
                if(!IsValid||Pending)return new Result{Message=Info(Refusal.Busy)};
                owner.Request=System.Guid.NewGuid();queued=work;owner.ReplyBy=Now+55f;owner.Serial++;
                RequestTurnForAction(owner);
                return new Result{Message=Words.Text("Wird übertragen …","Transferring …")};
            }
            internal void Perform()
            {
                // ClientTick calls this only after the permit arrives with nothing else pending;
                // any mismatch means client and host disagree, and the exception reaches
                // FailClient through Tick.
                if(queued==null||!owner.Permitted||owner.Request==System.Guid.Empty||!IsValid||owner.Next!=null||owner.Update!=null||owner.Executing)throw new InvalidDataException("Unexpected storage action.");
                // Clearing queued first means the work runs at most once, and the finally block
                // ensures Writable goes false again even if the work throws.
                var run=queued;queued=null;owner.Executing=true;
                Result outcome;try{outcome=run();}finally{owner.Executing=false;}
                // If the work never called Submit, the turn is settled at once. Otherwise the
                // message, with moved and remaining counts appended, waits in result until Saved
                // calls Finish(true).
                if(owner.Next==null){Settle(owner);Finish(outcome.Success,rebased&&!outcome.Success?Words.Text("Bestand geändert. Erneut wählen.","Stock changed. Select again."):outcome.Message,false);}
                else{result=outcome.Message;if(outcome.Remaining>0)result+=" · "+outcome.Moved+Words.Text(" verschoben, "," moved, ")+outcome.Remaining+Words.Text(" übrig"," left");}
            }
            /// <summary>
            /// The id array is copied because the lambda runs on a later tick, and changes the
            /// caller makes to its array after this call must not reach it.
            /// </summary>
            public Result Withdraw(string[] stackIds,int amount,int x=-1,int y=-1)
            {
                string[] ids=stackIds==null?null:stackIds.ToArray();return Do(()=>inner.Withdraw(ids,amount,x,y));
            }
            public Result Move(string id,bool deposit,int amount)
            {return Do(()=>inner.Move(id,deposit,amount));}
            /// <summary>
            /// pins is copied for the same reason as in Withdraw: the work runs only after the host
            /// permit.
            /// </summary>
            public Result AutoStore(DepositMode mode,string[] pins)
            {
                string[] stars=pins==null?null:pins.ToArray();return Do(()=>inner.AutoStore(mode,stars));
            }
            public Result Upgrade(string module)
            {
                return Do(()=>inner.Upgrade(module));
            }
        }
        /// <summary>
        /// Host-side lease record, keyed by its token in claims and matched to a core by Core.
        /// </summary>
        private sealed class Claim
        {
            /// <summary>
            /// Holder is the pipe every reply goes to; Body and Player identify the character that
            /// opened the lease.
            /// </summary>
            internal System.Guid Token;internal System.Guid Core;internal Pipe Holder;internal long Player;internal ZDO Body;
            internal ZDO Anchor;
            internal ZDO Desk;
            /// <summary>
            /// BodyEpoch is the character ZDO's owner revision at grant time; any later change
            /// makes OnRequest and SiteStillValid reject the lease.
            /// </summary>
            internal ushort BodyEpoch;internal Use Use;internal BookFile File;internal BookFile.Book View;
            /// <summary>
            /// Nodes maps shrine ids to the ZDOs found by Reserve, and SiteStillValid re-checks
            /// each one; Last is when the client last sent a message for this lease.
            /// </summary>
            internal Dictionary<System.Guid,ZDO> Nodes;internal float Last;
            /// <summary>
            /// An exclusive claim owns the core's mark file: stations always, terminals while
            /// holding a turn or while recovering an interrupted transfer.
            /// </summary>
            internal bool Yielding;internal bool Exclusive=>Use==Use.Station||Recovering||Turn!=System.Guid.Empty;
            /// <summary>
            /// Queued is an action waiting for a turn and Turn the action currently granted; Order
            /// comes from the shared arrival counter and gives first-come order; AwaitingView stays
            /// true until the client acknowledges the current View.
            /// </summary>
            internal System.Guid Queued;internal System.Guid Turn;internal long Order;internal long Serial;internal bool AwaitingView;
            internal bool Recovering;
            /// <summary>
            /// A newer book waiting to be sent to this reader while it still has to acknowledge the
            /// previous one.
            /// </summary>
            internal BookFile.Book Latest;
        }
        /// <summary>
        /// A refreshed book plus the sliced loading state for the shelves named in the host delta.
        /// </summary>
        private sealed class LiveUpdate
        {
            internal BookFile.Book Next;
            internal System.Guid[] Keys;
            internal int Index,Page;internal Inventory Loading;
            /// <summary>
            /// Loaded inventories are held here until every shelf is done, then swapped into their
            /// nodes together.
            /// </summary>
            internal readonly List<(RunicNode Node,Inventory Items)> Ready=new List<(RunicNode,Inventory)>();
        }
        /// <summary>
        /// One pipe per remote peer on the host and one to the server on a client; Peer is null for
        /// the in-process pair used when the host also plays.
        /// </summary>
        private sealed class Pipe
        {
            internal readonly ZNetPeer Peer;internal readonly ZRpc Rpc;
            internal readonly bool Host;
            /// <summary>
            /// Reassembly state for the message being received, plus the greeting token and resend
            /// time of the Ready handshake.
            /// </summary>
            byte[] receiving;int offset,expected;System.Guid greeting;float nextGreeting;
            /// <summary>
            /// Set on construction and on every fragment received; lease and open timeouts compare
            /// against it.
            /// </summary>
            internal float LastActivity;
            /// <summary>
            /// In-process pipes start Ready, remote pipes become Ready after the Ready handshake.
            /// </summary>
            internal bool Ready{get;private set;}
            internal int Waiting=>outbox.Count;
            /// <summary>
            /// A remote pipe goes stale once its peer has a different rpc object, even if the old
            /// one still reports a connection.
            /// </summary>
            internal bool Connected=>Peer==null||(Rpc==Peer.m_rpc&&Rpc.IsConnected()&&Peer.IsReady());
            internal readonly Queue<byte[]> Inbox=new Queue<byte[]>();
            private readonly Queue<ZPackage> outbox=new Queue<ZPackage>();
            /// <summary>
            /// A host pipe listens on ToHost and sends on ToPlayer, a client pipe the other way
            /// round.
            /// </summary>
            internal Pipe(ZNetPeer peer,bool host)
            {
                Peer=peer;Host=host;Rpc=peer?.m_rpc;Ready=peer==null;LastActivity=Now;
                if(peer!=null)Rpc.Register<ZPackage>(host?ToHost:ToPlayer,Receive);
            }
            internal void Stop()
            {
                if(Rpc!=null&&Rpc.IsConnected())Rpc.Unregister(Host?ToHost:ToPlayer);
                Inbox.Clear();outbox.Clear();receiving=null;
            }
            /// <summary>
            /// Throws IOException when the pipe is disconnected, the message exceeds Max, or more
            /// than 850 fragments are still queued.
            /// </summary>
            internal void Send(ZPackage message)
            {
                var raw=message.GetArray();
                if(!Connected||raw.Length>Max||outbox.Count>850)throw new IOException("Storage channel unavailable.");
                // In-process pipes skip fragmenting and hand the raw bytes to the other pipe's
                // inbox.
                if(Peer==null)
                {
                    (Host?localClient:localHost).Inbox.Enqueue(raw);
                    return;
                }
                // size keeps the uncompressed length; the receiver knows the body is compressed
                // when size differs from the wire length.
                var size=raw.Length;
                // Only messages above 4096 bytes are deflated, and the result is used only if it
                // is smaller.
                if(size>4096)
                    using(var compressed=new MemoryStream())
                    {
                        using(var deflate=new DeflateStream(compressed,CompressionLevel.Fastest,true))
                            deflate.Write(raw,0,size);
                        if(compressed.Length<size)raw=compressed.ToArray();
                    }
                // A 50,000-byte body that does not compress becomes three fragments at offsets 0,
                // 24576 and 49152, carrying 24576, 24576 and 848 bytes.
                for(var offset=0;offset<raw.Length;offset+=Chunk)
                {
                    var length=Math.Min(Chunk,raw.Length-offset);
                    // Header: uncompressed size, wire length, and this fragment's offset.
                    var part=new ZPackage();part.Write(size);part.Write(raw.Length);part.Write(offset);
                    var data=new byte[length];Buffer.BlockCopy(raw,offset,data,0,length);part.Write(data);
                    outbox.Enqueue(part);
                }
                // Flush sends at most 4 fragments per call; the remainder goes out on later Pump
                // calls.
                Flush();
            }
            internal void Flush()
            {for(var i=0;i<4&&outbox.Count>0&&Connected;i++)Rpc.Invoke(Host?ToPlayer:ToHost,outbox.Dequeue());}
            void Receive(ZRpc from,ZPackage packet)
            {
                // Drops, without a reply, packets from another rpc or larger than one full
                // fragment (three ints, the data length prefix and Chunk bytes), and any packet
                // while 16 complete messages already wait.
                if(!ReferenceEquals(from,Rpc)||!Connected||packet==null||packet.Size()>Chunk+16||Inbox.Count>=16)return;
                try{
                    var size=packet.ReadInt();var total=packet.ReadInt();var start=packet.ReadInt();
                    // size below total cannot occur for a real sender, because compression is kept
                    // only when it shrinks the body.
                    if(total<1||total>Max||size<total||size>Max||start<0||start>=total)throw new InvalidDataException("Invalid fragment.");
                    var bytes=Block(packet,Chunk);End(packet);
                    // A fragment at offset 0 always starts a new message, discarding any partial
                    // one.
                    if(start==0){receiving=new byte[total];offset=0;expected=size;}
                    // Each fragment must continue exactly where the last one ended and be a full
                    // Chunk unless it is the final one.
                    if(receiving==null||total!=receiving.Length||expected!=size||start!=offset||bytes.Length!=Math.Min(Chunk,total-start))throw new InvalidDataException("Disordered fragment.");
                    Buffer.BlockCopy(bytes,0,receiving,start,bytes.Length);offset+=bytes.Length;LastActivity=Now;
                    if(offset<total)return;
                    var complete=receiving;receiving=null;
                    // Deflate output must be exactly size bytes: a short stream or any extra byte
                    // rejects the message.
                    if(size!=total)
                        using(var inflate=new DeflateStream(new MemoryStream(complete,false),CompressionMode.Decompress))
                        {
                            complete=new byte[size];var done=0;
                            while(done<size){var length=inflate.Read(complete,done,size-done);if(length==0)throw new EndOfStreamException();done+=length;}
                            if(inflate.ReadByte()!=-1)throw new InvalidDataException("Excess output.");
                        }
                    Inbox.Enqueue(complete);
                }
                catch(Exception e){receiving=null;Warn("Invalid private message",e);}
            }
            /// <summary>
            /// Host-only greeting, repeated every 1.5 s until the player echoes it, and sent only
            /// once Visitor recognizes the peer's character.
            /// </summary>
            void Announce()
            {
                if(Ready||!Host||Now<nextGreeting)return;
                nextGreeting=Now+1.5f;
                if(!Visitor(this,out _,out _))return;
                if(greeting==System.Guid.Empty)greeting=System.Guid.NewGuid();
                var message=Message(Op.Ready,greeting);message.Write(world);Send(message);
            }
            /// <summary>
            /// The host accepts an echo only if it carries its own greeting. A client accepts only
            /// a greeting from the server peer carrying the same world uid, then echoes the token.
            /// </summary>
            void ConfirmWorld(System.Guid token,ZPackage message)
            {
                if(Peer==null)return;
                if(Host)
                {
                    End(message);
                    if(token==greeting)Ready=true;
                    return;
                }
                var received=message.ReadLong();End(message);
                if(received!=world||Peer!=network.GetServerPeer())return;
                if(!Ready)log.LogInfo("Private storage confirmed by host.");
                Ready=true;Send(Message(Op.Ready,token));
            }
            /// <summary>
            /// Handshake, flush, then at most 4 messages already in the inbox, which bounds the
            /// work done per tick.
            /// </summary>
            internal void Pump()
            {
                Announce();
                Flush();
                for(int count=Math.Min(4,Inbox.Count),i=0;i<count&&Inbox.Count>0;i++)
                {
                    var packet=new ZPackage(Inbox.Dequeue());var token=System.Guid.Empty;
                    try
                    {
                        var operation=(Op)packet.ReadByte();token=GuidFrom(packet);
                        if(operation==Op.Ready){ConfirmWorld(token,packet);continue;}
                        if(Host)OnRequest(this,operation,token,packet);
                        else OnAnswer(operation,token,packet);
                    }
                    catch(Exception e)
                    {
                        Warn("Private storage operation stopped",e);
                        // The host answers Unresolved when the token was readable; on a client,
                        // any failure locks storage through FailClient.
                        if(Host&&Connected&&token!=System.Guid.Empty)Deny(this,token,Refusal.Unresolved);
                        else if(!Host)FailClient();
                    }
                }
            }
        }
        /// <summary>
        /// Filled by Attach and Detach; destroyed objects are pruned before each inspection.
        /// </summary>
        private static readonly HashSet<RunicNode> pieces=new HashSet<RunicNode>();
        /// <summary>
        /// Static field read by reflection; if it is not found, PrivateWorld refuses dedicated and
        /// open servers.
        /// </summary>
        private static readonly FieldInfo PublicFlag=AccessTools.Field(typeof(ZNet),"m_publicServer");
        private static Grant grant;
        /// <summary>
        /// Tokens of the outstanding Open and Bind/Unbind requests; while either is set, no new
        /// request starts.
        /// </summary>
        private static System.Guid pendingOpen,toolCommand;
        /// <summary>
        /// requestedBy, askedCore, askedDesk and askedUse record what the pending Open asked for,
        /// so Accept can check that the grant still fits the local state.
        /// </summary>
        private static long requestedBy;
        private static RunicNode askedCore;
        private static RunicNode askedDesk;
        private static RunicNode toolPiece,toolCore;
        private static Use askedUse;
        /// <summary>
        /// Client timers: open and tool timeouts, earliest automatic station request, Yielding
        /// retry time and window, and the pause after a station lease was closed.
        /// </summary>
        private static float askDeadline,toolDeadline,nextDemand,retryAt,retryUntil,stationBackoff;
        /// <summary>
        /// Last Open or tool request, resent after a Yielding refusal until retryUntil.
        /// </summary>
        private static ZPackage retryRequest;
        private static FriendTerminal terminal;
        /// <summary>
        /// Set by FailClient and cleared only by EndClient; while set, ClientTick does nothing and
        /// placement is refused.
        /// </summary>
        private static bool failed;
        static bool Working=>grant?.Busy??false;
        /// <summary>
        /// True only for a fully loaded station lease with nothing in flight, so crafting previews
        /// show stock that cannot change under them.
        /// </summary>
        internal static bool RecipePreview=>grant?.Use==Use.Station&&grant.Loaded&&!grant.Closing
            &&!grant.Yielding&&!Working&&!failed;
        /// <summary>
        /// Effects are attached only while a pushed book waits for Saved; with nothing pending the
        /// effect is dropped, not run.
        /// </summary>
        internal static void OnSaved(Action effect){if(grant?.Next!=null)grant.Confirmed+=effect;}
        const string Identity="RunicStorage.Id",Binding="RunicStorage.Core",Format="RunicStorage.Format",PublicTier="RunicStorage.Presentation.Tier",Registered="RunicStorage.Friends.Initialized";
        const string Links="RunicStorage.Friends.Links";
        /// <summary>
        /// Pieces whose Format differs from this are skipped by InspectPieces and rejected by
        /// PieceIs.
        /// </summary>
        const int Schema=3;
        /// <summary>
        /// Supplied by Install; radius and allowListed are read on every use, so later setting
        /// changes apply at once.
        /// </summary>
        static ManualLogSource log;static Func<float> radius;static Func<bool> allowListed;
        static ZNet network;static long world;static string folder;
        static float inspection,nextLog;static bool active;
        /// <summary>
        /// selected and chosenAt hold the core picked for the next bind; arrival is the host's
        /// global order counter for queued actions.
        /// </summary>
        static RunicNode selected;static float chosenAt;static long arrival;
        const string ToHost="Runic.Friends.4.Host",ToPlayer="Runic.Friends.4.Player";
        /// <summary>
        /// Messages may be up to Max bytes and blocks inside them up to HardCap; Max leaves 2048
        /// bytes beyond a full block for the op, token and other fields.
        /// </summary>
        const int Chunk=24576,Max=16779264,HardCap=16777216;static Pipe localClient,localHost;
        /// <summary>
        /// Host-only tables: claims by lease token, and one pipe per connected peer rpc.
        /// </summary>
        static readonly Dictionary<System.Guid,Claim> claims=new Dictionary<System.Guid,Claim>();
        static readonly Dictionary<ZRpc,Pipe> connections=new Dictionary<ZRpc,Pipe>();
        /// <summary>
        /// Real time since startup, so every deadline keeps running regardless of Unity's time
        /// scale.
        /// </summary>
        static float Now=>Time.realtimeSinceStartup;static Player Me=>Player.m_localPlayer;
        /// <summary>
        /// A configured radius of 150 gives 100, and 2 gives 5.
        /// </summary>
        static float Range=>Mathf.Clamp(radius(),5f,100f);
        internal static bool Ambient=>active&&network&&!network.IsDedicated();
        /// <summary>
        /// Requires the local player to be alive, present and not teleporting, a saveable profile
        /// belonging to that same player, and a confirmed channel to the host.
        /// </summary>
        internal static bool LocalReady
        {
            get
            {
                if(!active||!network||network!=ZNet.instance||!Game.instance||!Me||Me.GetPlayerID()==0||Me.IsDead()||Me.IsTeleporting())return false;
                var profile=Game.instance.GetPlayerProfile();
                return profile!=null&&AvailableSource(profile.m_fileSource)&&Game.instance.GetPlayerProfile().GetPlayerID()==Me.GetPlayerID()
                    &&localClient!=null&&localClient.Connected&&localClient.Ready;
            }
        }
        internal static bool CanPlacePieces=>LocalReady&&!failed&&!RunicNode.Service.Gate.Faulted;
        internal static void Install(ManualLogSource output,Func<float> scan,Func<bool> trustListed){log=output;radius=scan;allowListed=trustListed;}
        /// <summary>
        /// The key includes the world uid and core id, so one character keeps separate stamps per
        /// world and core; the stored value is the version of the last book this character wrote.
        /// </summary>
        static string StampKey(string core)=>"RunicStorage.Friends."+world.ToString(CultureInfo.InvariantCulture)+"."+core;
        static System.Guid LocalStamp(string core)
        {
            // Empty when the character has never written to this core.
            if(!Me.m_customData.TryGetValue(StampKey(core),out var stamp))return System.Guid.Empty;
            return Id(stamp);
        }
        /// <summary>
        /// Keeps the request for 4 s so a Yielding refusal can resend it.
        /// </summary>
        static void SendRequest(ZPackage request)
        {
            retryRequest=request;retryAt=0;retryUntil=Now+4;
            localClient.Send(request);
        }
        /// <summary>
        /// Asks the host to open a lease; returns false without sending if any request or grant is
        /// already active, or if range, ward or lectern checks fail locally.
        /// </summary>
        static bool Ask(RunicNode core,RunicNode desk,Use use,Vector3 position)
        {
            if(failed||!LocalReady||grant!=null||pendingOpen!=System.Guid.Empty||toolCommand!=System.Guid.Empty||!core||!core.Valid
                ||!Near(Me.transform.position,core.transform.position,Range)||!RunicNode.Service.Accessible(Me,core.View))return false;
            if(use==Use.Terminal&&(!desk||!RunicNode.Service.InReach(Me,desk)||desk.CoreId!=core.Id))return false;
            var token=System.Guid.NewGuid();
            var request=Message(Op.Open,token);
            request.Write(core.Data.m_uid);request.Write(desk?desk.Data.m_uid:ZDOID.None);request.Write((byte)use);request.Write(position);
            // The stamp lets the host match this character to the last write recorded in the book.
            request.Write(Key(LocalStamp(core.Id)));
            // A receipt left by an interrupted transfer is sent along, so the host can reconcile
            // it before granting.
            var file=new BookFile(folder,world,Id(core.Id));var pending=file.Remembered(Me.GetPlayerID());
            request.Write(pending!=null);
            if(pending!=null)request.Write(file.Encode(pending));
            // Records what was asked so Accept can verify the grant; nextDemand holds off
            // automatic station requests for 1 s.
            pendingOpen=token;requestedBy=Me.GetPlayerID();askedCore=core;askedDesk=desk;askedUse=use;
            askDeadline=Now+25;nextDemand=Now+1;
            SendRequest(request);
            return true;
        }
        /// <summary>
        /// Creates the per-world folder under the local save path one level at a time and refuses
        /// either level if it is a reparse point.
        /// </summary>
        static string DirectoryFor(long uid)
        {
            var path=Path.GetFullPath(Utils.GetSaveDataPath(FileHelpers.FileSource.Local));
            foreach(var name in new[]{"RunicStorage-Friends",uid.ToString(CultureInfo.InvariantCulture)})
            {
                path=Path.Combine(path,name);Directory.CreateDirectory(path);
                if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Unexpected linked book folder.");
            }
            return path;
        }
        static bool AvailableSource(FileHelpers.FileSource source)
            =>SaveTarget.Supported(source,source==FileHelpers.FileSource.Cloud&&FileHelpers.CloudStorageSupportedAndEnabled);
        /// <summary>
        /// Clients only need a server peer. The host needs a saveable world and either a private
        /// session, or a community-listing flag that is off or allowed by allowListed.
        /// </summary>
        static bool PrivateWorld(ZNet net)
        {
            if(!net||!Game.instance||!ZNetScene.instance||!ZoneSystem.instance||!ObjectDB.instance||net.GetWorld()==null||net.GetWorld().m_menu||net.GetWorldUID()==0)return false;
            if(!net.IsServer())return net.GetServerPeer()!=null;
            if(!AvailableSource(net.GetWorld().m_fileSource)||SaveSystem.HasSessionFlag(SaveSystemSessionFlags.SaveNotSupported))return false;
            return !(net.IsDedicated()||ZNet.IsOpenServer())||(PublicFlag?.GetValue(null) is bool listed&&(!listed||allowListed()));
        }
        /// <summary>
        /// At most one warning per second; warnings in between are dropped.
        /// </summary>
        static void Warn(string message,Exception error)
        {
            if(Now<nextLog)return;nextLog=Now+1f;log?.LogWarning(message+" "+error);
        }
        /// <summary>
        /// Returns the text for the first unmet precondition, in the same order PrivateWorld and
        /// LocalReady check them.
        /// </summary>
        static string SetupHint()
        {
            var server=ZNet.instance;
            if(!server||server.GetWorld()==null)return Words.Text("Welt wird geladen …","Loading world …");
            if(Game.instance)
            {
                var profile=Game.instance.GetPlayerProfile();
                if(profile!=null&&!AvailableSource(profile.m_fileSource))return Words.Text("Speicherort der Figur nicht verfügbar.","Character storage unavailable.");
            }
            if(server.IsServer())
            {
                if(!AvailableSource(server.GetWorld().m_fileSource)||SaveSystem.HasSessionFlag(SaveSystemSessionFlags.SaveNotSupported))
                    return Words.Text("Welt kann nicht gespeichert werden.","Cannot save this world.");
            }
            if(server.IsServer()&&(server.IsDedicated()||ZNet.IsOpenServer())&&(bool?)PublicFlag?.GetValue(null)==true&&!allowListed())
                return Words.Text("Deaktiviere „Community-Server“ für das Runenlager.","Turn off Community Server for runic storage.");
            if(!server.IsServer()&&localClient?.Ready!=true)
                return Words.Text("Der Host hat das Runenlager noch nicht freigegeben.","Waiting for the host to enable runic storage.");
            return Words.Text("Runenlager wird geladen …","Loading runic storage …");
        }
        internal static bool CheckPlacement(){if(CanPlacePieces)return true;Say(failed||RunicNode.Service.Gate.Faulted?Info(Refusal.Unresolved):SetupHint());return false;}
        /// <summary>
        /// Unknown values, including Invalid and Yielding, fall through to the generic unavailable
        /// text.
        /// </summary>
        static string Info(Refusal reason)=>reason switch
        {
            Refusal.Busy=>Words.Text("Das Runenlager ist gerade belegt.","Someone is using this storage."),
            Refusal.Range=>Words.Text("Entfernung oder Schutzstein prüfen.","Check distance and ward access."),
            Refusal.Missing=>Words.Text("Zuerst am Runenkern auswählen.","Select a rune core first."),
            Refusal.Unresolved=>Words.Text("Buchung offen. Lager gesperrt.","Transfer unresolved. Storage locked."),
            Refusal.Incompatible=>SetupHint(),
            Refusal.NotEmpty=>Words.Text("Den Schrein zuerst leeren.","Empty the shrine first."),
            Refusal.Bound=>Words.Text("Bereits mit einem anderen Kern verbunden.","Already linked to another core."),
            Refusal.Closed=>Words.Text("Verbindung beendet.","Connection closed."),
            Refusal.Full=>Words.Text("Kein Platz für weitere Schreine.","No room for another shrine."),
            Refusal.CharacterLimit=>Words.Text("Dieser Kern kennt bereits 128 Figuren. Nutze einen anderen Kern.","This core already serves 128 characters. Use a different core."),
            _=>Words.Text("Runenlager nicht verfügbar.","Storage unavailable.")
        };
        static void Say(string text){if(Me&&!string.IsNullOrEmpty(text))Me.Message(MessageHud.MessageType.Center,text);}
        internal static void Attach(RunicNode piece){pieces.Add(piece);}
        internal static void Detach(RunicNode piece){pieces.Remove(piece);if(piece==selected)selected=null;}
        /// <summary>
        /// Gives brand-new pieces an identity and schema, publishes ids to the nodes, and wakes
        /// valid pieces on non-dedicated instances.
        /// </summary>
        static void InspectPieces()
        {
            pieces.RemoveWhere(p=>!p);
            foreach(var piece in pieces)
            {
                if(!piece.isActiveAndEnabled||!piece.View||!piece.View.IsValid())continue;var d=piece.Data;
                // Only a piece owned here with no format, identity, binding or RMS1/RMS2 data gets
                // a new identity; new modules start at tier 1.
                if(d.GetInt(Format,0)==0&&d.IsOwner()&&string.IsNullOrEmpty(d.GetString(Identity))&&d.GetByteArray("RunicStorage.RMS2")==null&&d.GetByteArray("RunicStorage.RMS1")==null&&string.IsNullOrEmpty(d.GetString(Binding)))
                {d.Set(Identity,Key(System.Guid.NewGuid()));if(piece.Kind==NodeKind.Module)d.Set(PublicTier,1);d.Set(Format,Schema);}
                if(d.GetInt(Format,0)!=Schema)continue;
                var raw=d.GetString(Identity);System.Guid id;if(!System.Guid.TryParseExact(raw,"N",out id)||id==System.Guid.Empty)continue;
                // A node whose published id differs from its ZDO identity is skipped for display.
                if(piece.Id==null)piece.Publish(raw);if(piece.Id!=raw||!piece.Valid||network.IsDedicated())continue;
                if(piece.Kind==NodeKind.Module&&piece.Items==null)Presentation.Display(piece,d.GetInt(PublicTier,1));
                Runes.Cast(Spell.Wake,piece,null,true);
            }
        }
        /// <summary>
        /// Returns null when two loaded nodes share the id, so an ambiguous match is never used.
        /// </summary>
        static RunicNode Find(string id,NodeKind kind)
        {
            if(string.IsNullOrEmpty(id))return null;RunicNode found=null;
            foreach(var node in RunicNode.Loaded)
            {
                if(!node||!node.Valid||node.Kind!=kind||node.Id!=id)continue;
                if(found)return null;found=node;
            }
            return found;
        }
        /// <summary>
        /// Any exception stops the client side through FailClient; the host side keeps running on
        /// the next tick.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                var net=ZNet.instance;
                // A changed or unloaded world resets everything before reactivation is considered.
                if(active&&(!net||net!=network||net.GetWorld()==null||net.GetWorldUID()!=world))Reset();
                if(!active)
                {
                    if(!PrivateWorld(net))return;
                    network=net;world=network.GetWorldUID();folder=DirectoryFor(world);active=true;
                    log.LogInfo(network.IsServer()?"Runic storage active for this world.":"Waiting for the host to confirm private storage.");
                }
                // Pieces are inspected every 0.5 s, on clients only after the host confirmed the
                // channel.
                if(Now>=inspection&&(network.IsServer()||localClient?.Ready==true)){inspection=Now+.5f;InspectPieces();}
                Connect();if(network.IsServer())ServerTick();if(!network.IsDedicated())ClientTick();
            }
            catch(Exception e)
            {
                Warn("Stopped an invalid storage transition.",e);
                FailClient();
            }
        }
        /// <summary>
        /// Ends the client lease, stops every pipe and clears all host claims without touching mark
        /// files on disk.
        /// </summary>
        internal static void Reset()
        {
            if(!active)return;
            EndClient();
            foreach(var connection in connections.Values)connection.Stop();
            connections.Clear();localHost?.Stop();localClient?.Stop();localHost=null;localClient=null;
            claims.Clear();arrival=0;selected=null;active=false;network=null;world=0;folder=null;inspection=0;
            pieces.RemoveWhere(p=>!p);
        }
        internal static string Hint(RunicNode node,string label)
        {
            if(!LocalReady)return label+"\n"+Info(Refusal.Incompatible);
            if(!node.Valid)return label+"\n"+Words.Text("Wird geladen …","Loading …");
            if(node.Kind==NodeKind.Terminal)
            {
                if(pendingOpen!=System.Guid.Empty&&node==askedDesk)return label+"\n"+Words.Text("Lager wird geöffnet …","Opening storage …");
                // Shows loading progress; with Index 2 of 5 shelves it reads 3/5.
                if(grant!=null&&grant.Desk==node&&!grant.Loaded)return label+"\n"+Words.Text("Schreine laden · ","Loading shrines · ")+Math.Min(grant.Index+1,grant.Keys.Length)+"/"+grant.Keys.Length;
            }
            // An empty CoreId means the piece is unlinked, so the action offered is Link.
            var action=node.Kind==NodeKind.Core?Words.Text("Auswählen","Select"):node.CoreId==""?Words.Text("Verbinden","Link"):node.Kind==NodeKind.Terminal?Words.Text("Öffnen","Open"):Words.Text("Verbindung prüfen","Check link");
            var unlinkable=node.Kind!=NodeKind.Core&&node.CoreId!="";
            if(node.Kind==NodeKind.Module)label+=" · "+Words.Text("Stufe ","Tier ")+node.Tier;
            return Localization.instance.Localize(label+"\n[<color=yellow><b>$KEY_Use</b></color>] "+action+(unlinkable?"\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] "+Words.Text("Trennen","Unlink"):""));
        }
        /// <summary>
        /// Plain use on a core selects it; plain use on a linked lectern opens storage; plain use
        /// on an unlinked piece binds it to the selected core; alternate use on a linked piece
        /// unbinds it.
        /// </summary>
        internal static bool Interact(RunicNode node,Humanoid user,bool hold,bool alt)
        {
            if(hold||user!=Me)return false;
            if(!LocalReady){Say(Info(Refusal.Incompatible));return false;}
            try
            {
                if(!RunicNode.Service.InReach(Me,node)||!node.Valid){Say(Info(Refusal.Range));return false;}
                if(Working||pendingOpen!=System.Guid.Empty||toolCommand!=System.Guid.Empty){Say(Info(Refusal.Busy));return false;}
                if(node.Kind==NodeKind.Core&&!alt)
                {
                    selected=node;chosenAt=Now;Say(Words.Text("Runenkern ausgewählt","Runic core selected"));Runes.Cast(Spell.Wake,node);return true;
                }
                if(node.Kind==NodeKind.Core)return false;
                var coreId=node.CoreId;
                if(!alt&&coreId!="")
                {
                    if(node.Kind==NodeKind.Module){Say(Words.Text("Mit Runenkern verbunden","Linked to runic core"));Runes.Cast(Spell.Wake,node);return true;}
                    var bound=Find(coreId,NodeKind.Core);if(!bound){Say(Info(Refusal.Missing));return false;}
                    if(grant!=null)
                    {
                        // Using the same lectern of the current terminal lease only reopens the
                        // panel; any other grant is released first.
                        if(grant.Core==bound&&grant.Use==Use.Terminal&&grant.Desk==node)return OpenPanel(node);
                        Release();
                    }
                    return Ask(bound,node,Use.Terminal,node.transform.position);
                }
                if(alt&&coreId=="")return false;
                // A selection is valid for 180 s and only while the player still has ward access
                // to the core.
                if(!alt&&(!selected||!selected.Valid||Now-chosenAt>180||!RunicNode.Service.Accessible(Me,selected.View))){Say(Info(Refusal.Missing));return false;}
                if(grant!=null)Release();
                // Unbinding uses the core the piece names, binding uses the selected core.
                var liveCore=alt?Find(coreId,NodeKind.Core):selected;if(!liveCore){Say(Info(Refusal.Missing));return false;}
                // The tool request expires after 12 s in ClientTick if no answer arrives.
                toolCommand=System.Guid.NewGuid();toolDeadline=Now+12;toolPiece=node;toolCore=liveCore;
                var tool=Message(alt?Op.Unbind:Op.Bind,toolCommand);tool.Write(liveCore.Data.m_uid);tool.Write(node.Data.m_uid);
                SendRequest(tool);
                return true;
            }
            catch(Exception e){Warn("Cannot use storage.",e);Say(Info(Refusal.Invalid));return false;}
        }
        /// <summary>
        /// A non-core piece counts as unlinked when its binding is empty; a core needs zero links,
        /// no grant held here, and no host claim on it.
        /// </summary>
        internal static bool Unlinked(RunicNode node)
        {
            if(!active||!node||!node.Valid||node.Data.GetInt(Format,0)!=Schema||node.Data.GetString(Identity)!=node.Id||RunicNode.Service.Gate.Faulted)return false;
            if(node.Kind!=NodeKind.Core)return node.CoreId=="";
            return node.Data.GetInt(Links,0)==0&&!Holds(node)&&!AtCore(Id(node.Id)).Any();
        }
        internal static bool Removable(RunicNode node)=>LocalReady&&!Working&&!RunicNode.Service.Gate.Busy&&RunicNode.Service.InReach(Me,node)&&Unlinked(node);
        /// <summary>
        /// True only for the grant's core and the modules borrowed by a fully loaded grant.
        /// </summary>
        internal static bool Holds(RunicNode n)=>LocalReady&&n&&n.Valid&&grant!=null&&grant.Loaded&&!failed&&(n==grant.Core||n.Kind==NodeKind.Module&&grant.Modules.Contains(n));
        internal static bool CanStart(string id)=>grant!=null&&grant.Writable&&Holds(grant.Core)&&grant.Core.Id==id;
        internal static bool CanWrite(RunicNode n)=>Holds(n)&&grant.Writable;
        /// <summary>
        /// True only when stock holds exactly the inventories of the grant's modules, one per
        /// module.
        /// </summary>
        internal static bool Complete(RunicNode core,IList<Inventory> stock)
            =>Holds(core)&&stock.Count==grant.Modules.Count
              &&grant.Modules.All(n=>n&&n.Valid&&n.CoreId==core.Id&&stock.Contains(n.Items));
        /// <summary>
        /// Both the target point and the player must lie within the grant's range of the core.
        /// </summary>
        internal static bool Require(RunicNode core,Vector3 point)=>Holds(core)&&Near(point,core.transform.position,grant.Range)&&Near(Me.transform.position,core.transform.position,grant.Range);
        /// <summary>
        /// Fails, and leaves terminal unset, if the UI did not actually open.
        /// </summary>
        static bool OpenPanel(RunicNode n)
        {
            if(!n||!Holds(grant?.Core)||grant.Desk!=n||grant.Closing||!RunicNode.Service.InReach(Me,n))return false;
            terminal=new FriendTerminal(new TerminalSession(RunicNode.Service,Me,n),grant);
            RunicStorage.UI.TerminalUI.Open(terminal);
            if(!RunicStorage.UI.TerminalUI.IsOpen){terminal=null;return false;}
            Runes.Cast(Spell.Wake,n);return true;
        }
        /// <summary>
        /// Handles a Grant reply: decodes the book, checks it against the pending request and the
        /// character's stamp, then creates the Grant.
        /// </summary>
        static void Accept(System.Guid token,ZPackage p)
        {
            var core=GuidFrom(p);
            var range=p.ReadSingle();var book=Block(p,HardCap);End(p);
            if(token!=pendingOpen||grant!=null||requestedBy==0)throw new IOException("Unexpected lease.");
            var file=new BookFile(folder,world,core);var view=file.Decode(book,false,false);
            // If the grant no longer fits the local state, it is released at once; when a receipt
            // still waits for this character, it is kept and the player is told storage is
            // unresolved.
            if(!LocalReady||Me.GetPlayerID()!=requestedBy||!askedCore||!askedCore.Valid||askedCore.Id!=Key(core))
            {pendingOpen=System.Guid.Empty;retryRequest=null;askedCore=askedDesk=null;
                 if(file.Remembered(requestedBy)==null)SendRelease(token,core,view.Version);else Say(Info(Refusal.Unresolved));return;}
            // The host's stamp for this player must equal the character's own, proving both agree
            // on the last write.
            if(range<5||range>100||float.IsNaN(range)||view.Stamp(Me.GetPlayerID())!=LocalStamp(Key(core)))throw new IOException("Unexpected storage grant.");
            var receipt=file.Remembered(Me.GetPlayerID());
            // A receipt counts as settled if its version became the view or the view is still its
            // predecessor; anything else means the book and character diverged.
            if(receipt!=null)
            {if(receipt.Version!=view.Version&&receipt.Previous!=view.Version)throw new IOException("Unsettled item transfer.");file.Forget(Me.GetPlayerID(),receipt.Version);}
            // Gives 16 s to load, the first ping after 2 s and 20 s before the host is considered
            // silent.
            grant=new Grant{Token=token,CoreId=core,Core=askedCore,Desk=askedDesk,Use=askedUse,View=view,Range=range,Until=Now+16,Ping=Now+2,Keep=Now+20,Keys=view.Shelves.Keys.OrderBy(id=>id).ToArray()};
            pendingOpen=System.Guid.Empty;retryRequest=null;askedCore=askedDesk=null;
        }
        /// <summary>
        /// Borrows shelf pages into module nodes in 4 ms slices, then opens the panel or refreshes
        /// crafting.
        /// </summary>
        static void LoadGrant(Grant g)
        {
            // Until moves forward with each page, so it only expires when loading stalls, for
            // example while a module stays unloaded.
            if(!g.Core||!g.Core.Valid||Now>g.Until){if(g.Use==Use.Terminal)Say(Info(Refusal.Missing));Release();return;}
            if(g.Use==Use.Station&&!RunicStorage.Integration.NativeCrafting.NeedsStorage(Me,out _)){Release();return;}
            if(g.Use==Use.Terminal&&(!g.Desk||!RunicNode.Service.InReach(Me,g.Desk))){Release();return;}
            var start=Now;
            while(g.Index<g.Keys.Length)
            {
                var id=g.Keys[g.Index];var node=Find(Key(id),NodeKind.Module);
                // A shelf whose node is not loaded or not linked to this core pauses loading until
                // it appears.
                if(!node||node.CoreId!=g.Core.Id)return;
                var state=g.View.Shelves[id];g.Loading??=PageStorage.Empty(state.Tier);
                while(g.Page<state.Count)
                {
                    PageStorage.LoadInto(g.Loading,state,g.Page++);g.Until=Now+16;
                    if(Now-start>.004f)return;
                }
                // Items are validated before the node borrows them; the node is then added to
                // Modules, so Release will return it.
                NativeItems.Validate(g.Loading);node.Borrow(g.Loading,state);g.Modules.Add(node);
                g.Loading=null;g.Page=0;g.Index++;
                if(Now-start>.004f)return;
            }
            // Once loaded, Until becomes a short 0.85 s idle window.
            g.Loaded=true;g.Until=Now+.85f;
            if(RunicNode.Service.Resolve(Me,g.Core.transform.position,g.Core.Id)==null){if(g.Use==Use.Terminal)Say(Info(Refusal.Range));Release();return;}
            if(g.Use==Use.Terminal)
            {
                // Viewed acknowledges the book so the host can clear AwaitingView and queue
                // actions.
                Viewed(g);
                if(!OpenPanel(g.Desk)){Say(Info(Refusal.Range));Release();}
            }
            else if(InventoryGui.IsVisible())RefreshCrafting();
        }
        /// <summary>
        /// Calls the game's private crafting-panel update so recipe previews pick up the lease's
        /// stock.
        /// </summary>
        static void RefreshCrafting()
        {
            var panel=InventoryGui.instance;if(!panel)return;
            try{AccessTools.Method(typeof(InventoryGui),"UpdateCraftingPanel").Invoke(panel,new object[] { false });}
            catch(Exception error){Warn("Cannot refresh crafting preview.",error);}
        }
        /// <summary>
        /// Refuses when the profile cannot be saved locally, belongs to another player, or the
        /// cloud save would not fit.
        /// </summary>
        static bool CanSaveProfile(PlayerProfile profile)
        {
            if(profile==null||!AvailableSource(profile.m_fileSource)||string.IsNullOrEmpty(profile.GetFilename())
                ||profile.GetPlayerID()!=Me.GetPlayerID()||SaveSystem.HasSessionFlag(SaveSystemSessionFlags.CloudRelatedError)||network.HardSaveBlock())return false;
            if(profile.m_fileSource!=FileHelpers.FileSource.Cloud)return true;
            if(!SaveTarget.CloudFits(profile.GetPath(),FileHelpers.OperationExceedsCloudCapacity))
            {Say(Words.Text("Zu wenig Cloud-Speicher.","Not enough cloud storage."));return false;}
            return true;
        }
        /// <summary>
        /// Prepares a write: builds the next book and a receipt of the changed shelves, stamps the
        /// character, and queues the Push for FlushTransfer.
        /// </summary>
        internal static bool Submit(RunicNode core,Vector3 point,bool changedPlayer,RunicNode[] dirty)
        {
            if(!CanStart(core.Id)||dirty.Length==0||!Require(core,point)||!grant.View.CanRecord(Me.GetPlayerID())||grant.View.Stamp(Me.GetPlayerID())!=LocalStamp(core.Id))return false;
            // The lectern must stand within 0.5 m of the point, matching the host's check when it
            // commits.
            if(grant.Use==Use.Terminal&&(!grant.Desk||!RunicNode.Service.InReach(Me,grant.Desk)||!Near(grant.Desk.transform.position,point,.5f)))return false;
            var profile=Game.instance.GetPlayerProfile();if(!CanSaveProfile(profile))return false;
            grant.Target=new SaveTarget(profile.m_fileSource,profile.GetFilename(),profile.GetPlayerID());
            // Terminal writes use the granted request id as the new version, so the host can match
            // it to the turn.
            var id=grant.Use==Use.Terminal?grant.Request:System.Guid.NewGuid();
            // candidate becomes the full next book; receipt starts from the same book and keeps
            // only the changed shelves.
            var candidate=grant.View.Next(id,Me.GetPlayerID(),dirty.Length);var receipt=grant.View.Next(id,Me.GetPlayerID(),dirty.Length);
            receipt.Shelves.Clear();
            foreach(var piece in dirty)
            {
                if(!Holds(piece)||piece.Checkpoint.Changed())return false;
                var key=Id(piece.Id);RunicStorage.Core.ModulePages before;
                // Each changed shelf must be exactly one revision ahead: a shelf at revision 7 in
                // the view must now be at 8.
                if(!candidate.Shelves.TryGetValue(key,out before)||piece.State.Revision!=before.Revision+1)return false;
                candidate.Shelves[key]=piece.State;receipt.Shelves.Add(key,piece.State);
            }
            var request=Message(Op.Push,grant.Token);
            request.Write(Key(grant.CoreId));request.Write(point);
            // Remember stores the receipt for this character and returns its encoded bytes for the
            // Push.
            request.Write(new BookFile(folder,world,grant.CoreId).Remember(receipt));
            // The stamp is set before the profile save, so the saved character carries the new
            // version.
            Me.m_customData[StampKey(core.Id)]=Key(id);
            grant.Next=candidate;grant.Outgoing=request;grant.ReplyBy=Now+40;
            return true;
        }
        /// <summary>
        /// Saves the character, reloads it from disk, and sends the Push only if the saved file
        /// carries the new stamp and player data.
        /// </summary>
        static void FlushTransfer(Grant current)
        {
            if(!LocalReady||current.Next==null||current.Outgoing==null)return;
            // Waits while the world is saving and retries on the next tick.
            if(network.IsSaving())return;
            var game=Game.instance;var profile=game.GetPlayerProfile();var target=current.Target;
            if(!CanSaveProfile(profile)||!target.Matches(profile.m_fileSource,profile.GetFilename(),profile.GetPlayerID())||target.Actor!=current.Next.Player)
                throw new IOException("Active character or storage provider changed.");
            // The game's save timer is restored after the forced save, so the normal autosave
            // schedule is not shifted.
            var saveTimer=game.m_saveTimer;
            try{game.SavePlayerProfile(false,false);}
            finally{if(game&&game==Game.instance)game.m_saveTimer=saveTimer;}
            if(!target.Matches(profile.m_fileSource,profile.GetFilename(),profile.GetPlayerID()))
                throw new IOException("Character storage changed during save.");
            // The profile is read back from its file rather than trusted from memory.
            var saved=new PlayerProfile(target.Filename,target.Provider);
            var field=AccessTools.Field(typeof(PlayerProfile),"m_playerData");
            if(!saved.Load()||LocalStamp(Key(current.CoreId))!=current.Next.Version
                ||!target.Confirms(saved.m_fileSource,saved.GetFilename(),saved.GetPlayerID(),current.Next.Version,
                    field.GetValue(saved) as byte[],field.GetValue(profile) as byte[]))
                throw new IOException("Saved character did not confirm the transfer marker.");
            // From here the book waits for Saved; a failure before this line throws and ends in
            // FailClient through Tick.
            localClient.Send(current.Outgoing);current.Outgoing=null;
        }
        /// <summary>
        /// Handles every host message on a client; messages for an old lease token are ignored
        /// after the tool and open replies are checked.
        /// </summary>
        static void OnAnswer(Op op,System.Guid token,ZPackage p)
        {
            if(op==Op.Grant){Accept(token,p);return;}
            if(op==Op.Denied)
            {
                var refusal=(Refusal)p.ReadByte();End(p);
                // A Yielding refusal is retried every 0.25 s until the 4 s window ends, then
                // reported as Busy.
                if(refusal==Refusal.Yielding&&(token==pendingOpen||token==toolCommand))
                {if(retryRequest!=null&&Now<retryUntil){retryAt=Now+.25f;return;}refusal=Refusal.Busy;}
                if(token==toolCommand){toolCommand=System.Guid.Empty;toolPiece=null;Say(Info(refusal));return;}
                if(token==pendingOpen)
                {
                    pendingOpen=System.Guid.Empty;
                    if(askedUse==Use.Terminal)Say(Info(refusal));
                    // Automatic station requests wait 0.85 s after Busy and 3 s after other
                    // refusals.
                    nextDemand=Now+(refusal==Refusal.Busy?.85f:3f);
                    return;
                }
                if(grant!=null&&token==grant.Token)
                {
                    // A denial while a book is pushed leaves the outcome unknown, so storage locks
                    // instead of releasing.
                    if(grant.Next!=null){FailClient();return;}
                    Say(Info(refusal));Release();
                }
                return;
            }
            if(op==Op.Notice&&token==toolCommand)
            {
                var linked=p.ReadBool();End(p);
                if(toolPiece)Runes.Cast(linked?Spell.Link:Spell.Unlink,toolPiece,linked?toolCore:null);
                Say(linked?Words.Text("Verbunden","Linked"):Words.Text("Verbindung gelöst","Unlinked"));
                toolCommand=System.Guid.Empty;toolCore=null;toolPiece=null;return;
            }
            // Any message for the current lease resets the 20 s silence timer.
            var current=grant;if(current==null||token!=current.Token)return;current.Keep=Now+20;
            if(op==Op.Keep)
            {
                if(current.Use==Use.Terminal)CheckProgress(current,p);
                else End(p);
                return;
            }
            if(op==Op.Yield)
            {
                // Only station leases can be asked to yield.
                End(p);if(current.Use!=Use.Station)throw new IOException("Unexpected handover.");
                current.Yielding=true;return;
            }
            if(op==Op.Close)
            {
                End(p);current.Closing=true;
                // Close comes when the host found the site invalid; automatic station requests
                // pause for 5 s.
                stationBackoff=Now+5;return;
            }
            if(op==Op.Refresh){BeginUpdate(current,p);return;}
            if(op==Op.Permit){AcceptPermit(current,p);return;}
            if(op!=Op.Saved)return;
            // A repeated Saved for the current view is ignored; any other version must be the
            // pushed one.
            var version=GuidFrom(p);End(p);if(version==current.View.Version)return;
            if(current.Next==null||current.Next.Version!=version)throw new IOException("Unexpected order confirmation.");
            // The receipt is deleted only now, after the host has saved the book.
            new BookFile(folder,world,current.CoreId).Forget(current.Next.Player,version);
            current.View=current.Next;current.Next=null;
            if(current.Use==Use.Terminal)Settle(current);
            var effect=current.Confirmed;current.Confirmed=null;
            // Effects run once; a failing effect is logged and does not undo the transfer.
            try{effect?.Invoke();}catch(Exception e){Warn("Skipped transfer effect.",e);}
            terminal?.Finish(true);
            if(current.Closing){Release();return;}
            if(current.Use==Use.Station&&!current.Yielding&&LocalReady&&InventoryGui.IsVisible())RefreshCrafting();
        }
        /// <summary>
        /// Does nothing without a connected channel; the local host pipe is pumped at once, so the
        /// host processes the release immediately.
        /// </summary>
        static void SendRelease(System.Guid token,System.Guid core,System.Guid version)
        {
            if(localClient==null||!localClient.Connected)return;
            var message=Message(Op.Release,token);message.Write(Key(core));message.Write(Key(version));localClient.Send(message);
            if(localHost!=null&&!RunicNode.Service.Gate.Busy)localHost.Pump();
        }
        /// <summary>
        /// Releases only when nothing is pushed or pending; otherwise the host lease stays until
        /// this character returns.
        /// </summary>
        internal static void BeforeShutdown()
        {
            if(!active||grant==null||failed||grant.Next!=null||RunicNode.Service.Gate.Busy)return;
            try{Release();}catch(Exception e){Warn("Storage release deferred until this character returns.",e);}
        }
        /// <summary>
        /// A clean grant is released; with a pushed book or after a failure, only borrowed stock is
        /// returned, so the host keeps its mark for recovery.
        /// </summary>
        static void EndClient()
        {
            if(grant!=null)
            {
                if(grant.Next==null&&!failed)Release();
                else foreach(var n in grant.Modules)if(n)n.ReturnStock();
            }
            grant=null;terminal=null;
            toolCore=toolPiece=null;askedDesk=askedCore=null;pendingOpen=toolCommand=System.Guid.Empty;requestedBy=0;
            stationBackoff=retryAt=nextDemand=0;failed=false;retryRequest=null;
        }
        /// <summary>
        /// Locks client storage until the next world session, returning borrowed stock without
        /// telling the host.
        /// </summary>
        static void FailClient()
        {
            if(failed||network&&network.IsDedicated())return;
            failed=true;
            if(grant!=null)foreach(var n in grant.Modules)if(n)n.ReturnStock();
            grant=null;terminal=null;RunicStorage.UI.TerminalUI.Close();
            Say(Info(Refusal.Unresolved));
        }
        /// <summary>
        /// Runs retries and timeouts, requests an automatic station lease when crafting needs
        /// storage, and drives the current grant.
        /// </summary>
        static void ClientTick()
        {
            if(failed)return;
            if(retryAt>0&&Now>=retryAt)
            {
                retryAt=0;
                if(LocalReady&&retryRequest!=null&&(pendingOpen!=System.Guid.Empty||toolCommand!=System.Guid.Empty))
                    localClient.Send(retryRequest);
            }
            if(toolCommand!=System.Guid.Empty&&Now>toolDeadline)
            {
                toolCommand=System.Guid.Empty;Say(Info(Refusal.Invalid));
            }
            if(pendingOpen!=System.Guid.Empty&&Now>askDeadline)
            {
                // A pending open is abandoned only if the channel has also been silent for 15 s;
                // otherwise it keeps waiting.
                if(localClient==null||Now-localClient.LastActivity>15)
                {
                    pendingOpen=System.Guid.Empty;if(askedUse==Use.Terminal)Say(Info(Refusal.Invalid));
                }
            }
            var current=grant;
            // An automatic station lease starts only with no request, grant or panel active and
            // after any backoff.
            if(current==null){if(!LocalReady||toolCommand!=System.Guid.Empty||pendingOpen!=System.Guid.Empty||Now<nextDemand||Now<stationBackoff||RunicStorage.UI.TerminalUI.IsOpen)return;
                if(!RunicStorage.Integration.NativeCrafting.NeedsStorage(Me,out var where))return;
                var playerPosition=Me.transform.position;RunicNode nearest=null;
                foreach(var candidate in RunicNode.Loaded)
                    if(candidate&&candidate.Valid&&candidate.Kind==NodeKind.Core&&Near(candidate.transform.position,playerPosition,Range)
                        &&Near(candidate.transform.position,where,Range)&&candidate.Data.GetBool(Registered)
                        &&RunicNode.Service.Accessible(Me,candidate.View))
                    {if(nearest)return;nearest=candidate;}
                // Present only a single nearby, known authorized route.
                if(nearest)Ask(nearest,null,Use.Station,where);return;
            }
            // Leaving the core's range, losing the core or LocalReady asks for release.
            if(!LocalReady||!current.Core||!current.Core.Valid||!Near(Me.transform.position,current.Core.transform.position,current.Range))current.Closing=true;
            // A pushed book past its reply deadline locks storage; host silence without a push
            // only closes the lease.
            if(current.Next!=null&&Now>current.ReplyBy||Now>current.Keep&&Now-localClient.LastActivity>15)
            {
                if(current.Next!=null){FailClient();return;}
                Say(Info(Refusal.Closed));Release();return;
            }
            // An action that never got a turn within 55 s is abandoned as busy.
            if(current.Request!=System.Guid.Empty&&current.Next==null&&Now>current.ReplyBy)
            {Say(Info(Refusal.Busy));Release();return;}
            if(current.Outgoing!=null)FlushTransfer(current);
            // A yielding station hands over once idle and the core's native crafting is no longer
            // running.
            if(current.Yielding&&!current.Busy&&!RunicStorage.Integration.NativeCrafting.Running(Key(current.CoreId)))
            {current.Closing=true;stationBackoff=Now+5;}
            if(current.Closing&&current.Next==null){Release();return;}
            if(Now>current.Ping&&current.Next==null)
            {
                var ping=Message(Op.Alive,current.Token);ping.Write(Key(current.CoreId));localClient.Send(ping);
                current.Ping=Now+2;
            }
            if(!current.Loaded){LoadGrant(current);return;}
            // A terminal lease closes with its panel, otherwise applies refreshes before running
            // permitted actions; a station lease stays alive 0.4 s past its last need.
            if(current.Use==Use.Terminal)
            {
                if(terminal==null||!RunicStorage.UI.TerminalUI.IsOpen||!terminal.IsValid)current.Closing=true;
                else if(current.Update!=null)LoadUpdate(current);
                else if(current.Permitted&&current.Next==null)terminal.Perform();
            }
            else if(current.Use==Use.Station&&LocalReady&&RunicStorage.Integration.NativeCrafting.NeedsStorage(Me,out _))current.Until=Now+.4f;
            else if(Now>current.Until)current.Closing=true;
            if(current.Closing&&current.Next==null)Release();
        }
        /// <summary>
        /// Returns borrowed stock and tells the host, unless a book is pushed or an action is
        /// running, in which case only Closing is set.
        /// </summary>
        static void Release()
        {
            var current=grant;if(current==null)return;
            if(current.Next!=null||current.Executing){current.Closing=true;return;}
            grant=null;
            if(terminal!=null){terminal=null;RunicStorage.UI.TerminalUI.Close();}
            foreach(var node in current.Modules)if(node)node.ReturnStock();
            if(current.Use==Use.Station&&LocalReady&&InventoryGui.IsVisible())
                RefreshCrafting();
            // Holds off automatic station requests for 0.6 s so a released lease is not reopened
            // at once.
            SendRelease(current.Token,current.CoreId,current.View.Version);nextDemand=Now+.6f;
        }
        /// <summary>
        /// Accepts a turn only for the current request and an unchanged view; any other permit is
        /// treated as a protocol error.
        /// </summary>
        static void AcceptPermit(Grant g,ZPackage p)
        {
            var request=GuidFrom(p);var version=GuidFrom(p);End(p);
            if(g.Use!=Use.Terminal||g.Request!=request||g.Refreshing||version!=g.View.Version)throw new InvalidDataException("Stale lectern permission.");
            g.Permitted=true;
        }
        static void Viewed(Grant g)
        {
            var m=Message(Op.Viewed,g.Token);m.Write(Key(g.CoreId));m.Write(Key(g.View.Version));localClient.Send(m);
        }
        /// <summary>
        /// Carries LastSettled, so a host that missed the Settled message can complete that turn
        /// before queuing this one.
        /// </summary>
        static void RequestTurnForAction(Grant g)
        {
            var m=Message(Op.RequestWrite,g.Token);m.Write(Key(g.CoreId));m.Write(Key(g.Request));m.Write(g.Serial);m.Write(Key(g.View.Version));m.Write(Key(g.LastSettled));localClient.Send(m);
        }
        static void SendSettled(Grant g)
        {
            var m=Message(Op.Settled,g.Token);m.Write(Key(g.CoreId));m.Write(Key(g.LastSettled));m.Write(Key(g.View.Version));localClient.Send(m);
        }
        /// <summary>
        /// Reads the Keep fields (host's view, current turn, last serial, awaiting-view flag) and
        /// resends whatever the host appears to have missed.
        /// </summary>
        static void CheckProgress(Grant g,ZPackage p)
        {
            var shown=GuidFrom(p);var turn=Optional(p);var serial=p.ReadLong();var awaitingView=p.ReadBool();End(p);
            if(g.Next!=null||g.Closing||!g.Loaded||g.Refreshing)return;
            // A host view that differs from ours means they drifted; the lease closes.
            if(shown!=g.View.Version){g.Closing=true;Say(Info(Refusal.Closed));return;}
            if(awaitingView)Viewed(g);
            // The host still holding the turn we settled means our Settled was lost, so it is
            // resent.
            if(turn==g.LastSettled&&turn!=System.Guid.Empty)SendSettled(g);
            if(g.Request==System.Guid.Empty)return;
            if(serial<g.Serial){RequestTurnForAction(g);return;}
            // A host turn for our request at our serial means the Permit was lost; it is treated
            // as received.
            if(turn==g.Request&&serial==g.Serial)g.Permitted=true;
        }
        /// <summary>
        /// Ends a turn: the request moves to LastSettled, the host is told, and a new action may be
        /// queued.
        /// </summary>
        static void Settle(Grant g)
        {
            if(g.Next!=null||!g.Permitted||g.Request==System.Guid.Empty)throw new InvalidDataException("Unconfirmed lectern action.");
            g.LastSettled=g.Request;SendSettled(g);g.Request=System.Guid.Empty;g.Permitted=false;
        }
        /// <summary>
        /// Starts a live refresh: decodes the host's delta, overlays it on the view, and checks the
        /// character's stamp survives.
        /// </summary>
        static void BeginUpdate(Grant g,ZPackage p)
        {
            if(!g.Loaded||g.Use!=Use.Terminal||g.Permitted||g.Next!=null||g.Update!=null)throw new InvalidDataException("Overlapping stock updates.");
            var committed=GuidFrom(p);
            var delta=new BookFile(folder,world,g.CoreId).Decode(Block(p,HardCap),false,false);End(p);
            if(!LocalReady||g.Closing){g.Closing=true;return;}
            var overlay=BookFile.Overlay(g.View,delta,committed,Me.GetPlayerID());
            if(overlay.Stamp(Me.GetPlayerID())!=LocalStamp(Key(g.CoreId)))throw new InvalidDataException("Character receipt changed during refresh.");
            g.Update=new LiveUpdate{Next=overlay,Keys=delta.Shelves.Keys.ToArray()};
        }
        /// <summary>
        /// Loads refreshed shelves in 4 ms slices, then swaps all of them in at once.
        /// </summary>
        static void LoadUpdate(Grant g)
        {
            var update=g.Update;var start=Now;
            while(update.Index<update.Keys.Length)
            {
                var id=update.Keys[update.Index];
                var node=g.Modules.FirstOrDefault(n=>n&&n.Id==Key(id));
                // A refreshed shelf without a matching borrowed node closes the lease.
                if(!node||!node.Valid||node.CoreId!=g.Core.Id){g.Closing=true;return;}
                var state=update.Next.Shelves[id];update.Loading??=PageStorage.Empty(state.Tier);
                while(update.Page<state.Count)
                {
                    PageStorage.LoadInto(update.Loading,state,update.Page++);
                    if(Now-start>.004f)return;
                }
                NativeItems.Validate(update.Loading);update.Ready.Add((node,update.Loading));
                update.Loading=null;update.Page=0;update.Index++;
                if(Now-start>.004f)return;
            }
            // Each node must still hold the exact shelf state from the view; any local change
            // aborts instead of overwriting it.
            foreach(var (n,_) in update.Ready)if(!n||!n.Valid||n.Checkpoint==null||n.Checkpoint.Changed()||!ReferenceEquals(n.State,g.View.Shelves[Id(n.Id)]))
                throw new InvalidDataException("Local shelf changed during refresh.");
            foreach(var(n,items) in update.Ready)
            {var old=n.Items;n.Borrow(items,update.Next.Shelves[Id(n.Id)]);terminal.Replace(old,n.Checkpoint);}
            // Acknowledging the new view lets the host send the next refresh or grant turns.
            g.View=update.Next;g.Update=null;terminal.Updated();Viewed(g);
        }
        static IEnumerable<Claim> AtCore(System.Guid id)=>claims.Values.Where(c=>c.Core==id);
        /// <summary>
        /// Mark file whose presence blocks new writers for the core and whose text is the writing
        /// player's id.
        /// </summary>
        static string LeasePath(System.Guid core)=>Path.Combine(folder,Key(core)+".held");
        static string IdentityOf(ZDO z)=>z.GetString(Identity);
        /// <summary>
        /// Checks prefab, persistence, schema and a valid non-empty identity.
        /// </summary>
        static bool PieceIs(ZDO z,string prefab)
            =>z!=null&&z.IsValid()&&z.Persistent&&z.GetPrefab()==prefab.GetStableHashCode()&&z.GetInt(Format,0)==Schema
              &&System.Guid.TryParseExact(IdentityOf(z),"N",out var id)&&id!=System.Guid.Empty;
        static bool Near(Vector3 a,Vector3 b,float distance)=>RunicStorage.Core.Rules.InRange(Vector3.Distance(a,b),distance);
        static void Deny(Pipe c,System.Guid token,Refusal why){var m=Message(Op.Denied,token);m.Write((byte)why);c.Send(m);}
        /// <summary>
        /// Unlike Id, accepts an empty GUID, used for optional stamps and receipts.
        /// </summary>
        static System.Guid Optional(ZPackage p)
        {if(!System.Guid.TryParseExact(p.ReadString(),"N",out var id))throw new InvalidDataException("Invalid receipt.");return id;}
        /// <summary>
        /// Host dispatcher: releases need only the lease, bind and open need a recognized
        /// character, and all other ops must match the lease's pipe, player and body epoch.
        /// </summary>
        static void OnRequest(Pipe c,Op op,System.Guid token,ZPackage p)
        {
            if(op==Op.Release)
            {
                var core=GuidFrom(p);var version=GuidFrom(p);End(p);
                if(!claims.TryGetValue(token,out var held)||held.Core!=core||held.Holder!=c)return;
                // An exclusive holder can release only at the version recorded on disk; otherwise
                // the mark stays and Unresolved is returned.
                if(held.Exclusive&&!MatchesMark(held,version)){Deny(c,token,Refusal.Unresolved);return;}
                Drop(held,true);return;
            }
            if(!Visitor(c,out var body,out var actor)){Deny(c,token,Refusal.Range);return;}
            if(op==Op.Bind||op==Op.Unbind)
            {
                var anchor=ZDOMan.instance.GetZDO(p.ReadZDOID());var part=ZDOMan.instance.GetZDO(p.ReadZDOID());End(p);
                var refusal=Link(body,actor,anchor,part,op==Op.Bind);
                if(refusal!=Refusal.None){Deny(c,token,refusal);return;}
                var notice=Message(Op.Notice,token);notice.Write(op==Op.Bind);c.Send(notice);return;
            }
            if(op==Op.Open)
            {
                var refusal=Reserve(c,token,body,actor,p);
                if(refusal!=Refusal.None)Deny(c,token,refusal);
                return;
            }
            var coreId=GuidFrom(p);
            // Any mismatch answers Closed, so a client cannot act on another pipe's or character's
            // lease.
            if(!claims.TryGetValue(token,out var lease)||coreId!=lease.Core||c!=lease.Holder||lease.Player!=actor||lease.Body!=body||lease.BodyEpoch!=body.OwnerRevision)
            {Deny(c,token,Refusal.Closed);return;}
            lease.Last=Now;
            if(op==Op.Alive)
            {
                End(p);
                // An invalid site makes the lease yield and tells the client to close.
                if(!SiteStillValid(lease,body.GetPosition())){lease.Yielding=true;c.Send(Message(Op.Close,token));return;}
                var reply=Message(lease.Yielding?Op.Yield:Op.Keep,token);
                // Terminal keep-alives carry the host view, turn, serial and awaiting-view flag
                // that CheckProgress compares.
                if(lease.Use==Use.Terminal&&!lease.Yielding)
                {reply.Write(Key(lease.View.Version));reply.Write(Key(lease.Turn));reply.Write(lease.Serial);reply.Write(lease.AwaitingView);}
                c.Send(reply);return;
            }
            if(op==Op.Push){Commit(lease,p);return;}
            if(op==Op.RequestWrite||op==Op.Settled||op==Op.Viewed){ReaderCommand(lease,op,p);return;}
            Deny(c,token,Refusal.Invalid);
        }
        /// <summary>
        /// A station holder is asked once to yield and the requester told to retry; a terminal
        /// holder simply reports busy.
        /// </summary>
        static Refusal RequestTurn(Claim current)
        {
            if(current.Use!=Use.Station)return Refusal.Busy;
            if(!current.Yielding){current.Yielding=true;current.Holder.Send(Message(Op.Yield,current.Token));}
            return Refusal.Yielding;
        }
        /// <summary>
        /// Validates an Open request and, on success, registers a Claim and sends Grant; a non-None
        /// return becomes a Denied reply.
        /// </summary>
        static Refusal Reserve(Pipe c,System.Guid token,ZDO body,long actor,ZPackage p)
        {
            var anchor=ZDOMan.instance.GetZDO(p.ReadZDOID());
            var deskId=p.ReadZDOID();var desk=deskId.IsNone()?null:ZDOMan.instance.GetZDO(deskId);
            var use=(Use)p.ReadByte();var site=p.ReadVector3();var stamp=Optional(p);
            var remembered=p.ReadBool()?Block(p,HardCap):null;End(p);
            // The core must be registered by a first bind before it can be opened.
            if(!PieceIs(anchor,"RS_RuneCore")||!anchor.GetBool(Registered)||use!=Use.Terminal&&use!=Use.Station)return Refusal.Missing;
            var core=Id(IdentityOf(anchor));
            if(!Near(anchor.GetPosition(),body.GetPosition(),Range)||!Near(anchor.GetPosition(),site,Range))return Refusal.Range;
            // A lectern must be bound to this core, within 4 m of the player and within 0.5 m of
            // the requested site.
            if(use==Use.Terminal&&(!PieceIs(desk,"RS_RuneTerminal")||desk.GetString(Binding)!=Key(core)
                ||!Near(body.GetPosition(),desk.GetPosition(),4)||!Near(desk.GetPosition(),site,.5f)))return Refusal.Range;
            // A station conflicts with any other lease at the core; a terminal meeting a station
            // asks that station to yield.
            var first=AtCore(core).FirstOrDefault();
            if(first!=null&&(use==Use.Station||first.Use==Use.Station))
            {
                if(use!=Use.Terminal||first.Use!=Use.Station)return Refusal.Busy;
                if(!Access(actor,Area(anchor.GetPosition()),new[]{anchor.GetPosition(),body.GetPosition(),site}))return Refusal.Range;
                return RequestTurn(first);
            }
            // One lease per pipe and per player across all cores.
            if(claims.ContainsKey(token)||claims.Values.Any(other=>other.Holder==c||other.Player==actor))return Refusal.Busy;
            var file=new BookFile(folder,world,core);var path=LeasePath(core);var owner=actor.ToString(CultureInfo.InvariantCulture);
            var writer=AtCore(core).FirstOrDefault(other=>other.Exclusive);
            // A mark on disk with no exclusive claim means an earlier writer stopped uncleanly;
            // only that player may reopen, and only when nobody else holds the core.
            var recovering=writer==null&&File.Exists(path);
            if(recovering&&(first!=null||File.ReadAllText(path)!=owner))return Refusal.Unresolved;
            // Opening needs the book file; a file still Waiting without a receipt, or a receipt
            // with no mark to recover, is refused as Unresolved.
            if(!file.Exists||remembered==null&&file.Waiting||remembered!=null&&!recovering)return Refusal.Unresolved;
            // A joining terminal waits while the current writer is recovering or its mark has
            // vanished.
            if(writer!=null&&(writer.Recovering||!File.Exists(path)))return Refusal.Busy;
            var pending=remembered==null?null:file.Decode(remembered,true,true);
            var book=pending==null?file.Current():file.RecoveryBase(actor,stamp,pending);
            if(pending==null&&book.Stamp(actor)!=stamp)return Refusal.Unresolved;
            var area=Area(anchor.GetPosition());
            var points=new List<Vector3>{anchor.GetPosition(),body.GetPosition(),site};
            if(desk!=null)points.Add(desk.GetPosition());
            var nodes=new Dictionary<System.Guid,ZDO>();
            // Every module bound to this core in nearby sectors must be in range and named once in
            // the book.
            foreach(var z in area)
            {
                if(!PieceIs(z,"RS_StorageModule")||z.GetString(Binding)!=Key(core))continue;
                if(!Near(anchor.GetPosition(),z.GetPosition(),Range))return Refusal.Range;
                var id=Id(IdentityOf(z));
                if(nodes.ContainsKey(id)||!book.Shelves.ContainsKey(id))return Refusal.Unresolved;
                nodes.Add(id,z);points.Add(z.GetPosition());
            }
            // A missing shrine blocks opening, so no shelf can be loaded without its node.
            if(nodes.Count!=book.Shelves.Count)return Refusal.Missing;
            if(!Access(actor,area,points))return Refusal.Range;
            if(!book.CanRecord(actor))return Refusal.CharacterLimit;
            // An interrupted transfer is validated page by page, then reconciled into the book
            // before granting.
            if(pending!=null)
            {
                foreach(var shelf in pending.Shelves)
                {
                    if(!nodes.ContainsKey(shelf.Key))return Refusal.Unresolved;
                    ValidatePages(shelf.Value,null);
                }
                book=file.Reconcile(actor,stamp,pending);
                if(book.Stamp(actor)!=stamp)return Refusal.Unresolved;
                log.LogInfo("Matched an interrupted operation to its character and host checkpoint.");
            }
            // Shrines' public tier is synced to the book, taking ownership where needed.
            foreach(var pair in nodes)
            {
                var tier=book.Shelves[pair.Key].Tier;
                if(pair.Value.GetInt(PublicTier,0)!=tier){Take(pair.Value);pair.Value.Set(PublicTier,tier);}
            }
            var lease=new Claim{Token=token,Core=core,Holder=c,Player=actor,Body=body,Anchor=anchor,Desk=desk,BodyEpoch=body.OwnerRevision,Use=use,
                File=file,View=book,Nodes=nodes,Last=Now,AwaitingView=use==Use.Terminal,Recovering=recovering&&use==Use.Terminal};
            var reply=Message(Op.Grant,token);reply.Write(Key(core));reply.Write(Range);reply.Write(file.Encode(book));
            // Stations write the mark immediately; CreateNew fails if one already exists.
            if(use==Use.Station&&!recovering)WriteMark(path,owner);
            claims.Add(token,lease);c.Send(reply);
            return Refusal.None;
        }
        /// <summary>
        /// Re-checks body, core, lectern, shrines and wards. When settling, the player's own
        /// distance and ward access are skipped, but the commit point must sit at the lectern.
        /// </summary>
        static bool SiteStillValid(Claim lease,Vector3 at,bool settling=false)
        {
            if(!Visitor(lease.Holder,out var body,out var actor)||lease.Body!=body||actor!=lease.Player||body.OwnerRevision!=lease.BodyEpoch
                ||!PieceIs(lease.Anchor,"RS_RuneCore")||IdentityOf(lease.Anchor)!=Key(lease.Core)||!Near(lease.Anchor.GetPosition(),at,Range)
                ||!settling&&!Near(lease.Anchor.GetPosition(),body.GetPosition(),Range))return false;
            var points=new List<Vector3>{lease.Anchor.GetPosition(),at,body.GetPosition()};
            if(lease.Use==Use.Terminal)
            {
                if(!PieceIs(lease.Desk,"RS_RuneTerminal")||lease.Desk.GetString(Binding)!=Key(lease.Core)
                    ||!settling&&!Near(lease.Desk.GetPosition(),body.GetPosition(),4)||settling&&!Near(lease.Desk.GetPosition(),at,.5f))return false;
                points.Add(lease.Desk.GetPosition());
            }
            foreach(var pair in lease.Nodes)
            {
                var z=pair.Value;
                if(!PieceIs(z,"RS_StorageModule")||IdentityOf(z)!=Key(pair.Key)||z.GetString(Binding)!=Key(lease.Core)||!Near(lease.Anchor.GetPosition(),z.GetPosition(),Range))return false;
                points.Add(z.GetPosition());
            }
            return settling||Access(actor,Area(lease.Anchor.GetPosition()),points);
        }
        /// <summary>
        /// Applies a pushed book after checking turn, mark, revision chain and site, then confirms
        /// with Saved.
        /// </summary>
        static void Commit(Claim lease,ZPackage request)
        {
            if(lease.Use==Use.Terminal&&lease.Turn==System.Guid.Empty)throw new InvalidDataException("This lectern has no write permission.");
            var at=request.ReadVector3();
            var incoming=lease.File.Decode(Block(request,HardCap),true,false);End(request);
            var view=lease.View;
            if(lease.Use==Use.Terminal&&incoming.Version!=lease.Turn||!MatchesMark(lease,view.Version))
                throw new InvalidDataException("Wrong action or missing durable reservation.");
            // A push already saved is answered with Saved again without writing.
            if(incoming.Version==view.Version&&incoming.Player==lease.Player){Confirm(lease,view.Version);return;}
            // The push must build on the saved view, come from the lease's player and contain
            // exactly the number of shelves it declares moving.
            if(incoming.Previous!=view.Version||incoming.Player!=lease.Player||incoming.Shelves.Count==0||incoming.Shelves.Count!=incoming.Moved||!SiteStillValid(lease,at,true))
                throw new InvalidDataException("Changed site or stale revision.");
            var next=BookFile.Apply(view,incoming,lease.Player);
            foreach(var shelf in incoming.Shelves)
            {
                if(!lease.Nodes.ContainsKey(shelf.Key))throw new InvalidDataException("Missing shrine.");
                ValidatePages(shelf.Value,view.Shelves[shelf.Key]);
            }
            // The book is staged, then finished, before any reply is sent.
            lease.File.Stage(next);
            var saved=lease.File.Finish(next.Version,lease.Player,true);
            lease.View=saved;
            foreach(var shelf in incoming.Shelves)
            {
                var zdo=lease.Nodes[shelf.Key];var tier=saved.Shelves[shelf.Key].Tier;
                if(zdo.GetInt(PublicTier,0)!=tier){Take(zdo);zdo.Set(PublicTier,tier);}
            }
            Confirm(lease,saved.Version);
        }
        static void Confirm(Claim lease,System.Guid version)
        {
            var m=Message(Op.Saved,lease.Token);m.Write(Key(version));lease.Holder.Send(m);
        }
        /// <summary>
        /// CreateNew with a flush to disk means two writers can never both create the mark.
        /// </summary>
        static void WriteMark(string path,string value)
        {
            var bytes=System.Text.Encoding.UTF8.GetBytes(value);
            using(var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
        }
        /// <summary>
        /// An exclusive lease released cleanly clears its mark and publishes an unsettled commit;
        /// lost leases keep the mark and stop other readers at the core.
        /// </summary>
        static void Drop(Claim lease,bool clean)
        {
            if(!claims.Remove(lease.Token)||!lease.Exclusive)return;
            if(clean)
            {
                ClearMark(lease);
                if(lease.Turn==lease.View.Version)Publish(lease);
                return;
            }
            foreach(var other in AtCore(lease.Core).ToArray())StopReader(other,Refusal.Unresolved);
        }
        static void Lost(Pipe c)
        {
            foreach(var lease in claims.Values.Where(other=>other.Holder==c).ToArray())Drop(lease,false);
        }
        /// <summary>
        /// Drops leases after 45 s without a message or fragment, then grants queued turns.
        /// </summary>
        static void ServerTick()
        {
            if(claims.Count==0)return;
            var live=claims.Values.ToArray();
            foreach(var lease in live)
                if(!lease.Holder.Connected||Now-Math.Max(lease.Last,lease.Holder.LastActivity)>45)Drop(lease,false);
            GrantTurns(live);
        }
        /// <summary>
        /// True only if the lease is exclusive, the file is settled at this version and the mark
        /// names this player.
        /// </summary>
        static bool MatchesMark(Claim lease,System.Guid version)
        {
            var path=LeasePath(lease.Core);
            return lease.Exclusive&&!lease.File.Waiting&&lease.View.Version==version&&File.Exists(path)
                &&File.ReadAllText(path)==lease.Player.ToString(CultureInfo.InvariantCulture)
                &&lease.File.Current().Version==version;
        }
        static void ClearMark(Claim lease)
        {
            if(!MatchesMark(lease,lease.View.Version))throw new IOException("Cannot verify the current writer.");
            File.Delete(LeasePath(lease.Core));
        }
        static void StopReader(Claim lease,Refusal reason)
        {
            if(lease.Exclusive||!claims.Remove(lease.Token))return;
            if(!lease.Holder.Connected)return;
            try{Deny(lease.Holder,lease.Token,reason);}catch(Exception e){Warn("Reader left before notice.",e);}
        }
        /// <summary>
        /// Handles terminal turn traffic; RequestWrite may first complete the previous turn and
        /// confirm the view that came with it.
        /// </summary>
        static void ReaderCommand(Claim lease,Op op,ZPackage p)
        {
            if(lease.Use!=Use.Terminal)throw new InvalidDataException("A station cannot join a terminal queue.");
            var id=GuidFrom(p);
            if(op==Op.RequestWrite)
            {
                var serial=p.ReadLong();var shown=GuidFrom(p);var settled=Optional(p);End(p);
                // Serial numbers at or below the last accepted one are duplicates and ignored.
                if(serial<=lease.Serial)return;
                if(settled!=System.Guid.Empty&&settled==lease.Turn)CompleteTurn(lease,settled,shown);
                if(lease.AwaitingView&&lease.View.Version==shown)ConfirmView(lease);
                if(!claims.ContainsKey(lease.Token))return;
                // The next request must be exactly one serial ahead and arrive while the lease is
                // idle.
                if(serial!=lease.Serial+1||lease.Exclusive||lease.Queued!=System.Guid.Empty
                    ||lease.Yielding)throw new InvalidDataException("Overlapping lectern actions.");
                lease.Serial=serial;
                // The counter is checked, so overflow throws instead of wrapping the order.
                lease.Queued=id;lease.Order=arrival=checked(arrival+1);return;
            }
            if(op==Op.Viewed)
            {
                End(p);if(lease.AwaitingView&&lease.View.Version==id)ConfirmView(lease);
                return;
            }
            // For Settled, the id is the settled action and this second id is the client's view
            // version.
            var version=GuidFrom(p);End(p);
            if(id==lease.Turn)CompleteTurn(lease,id,version);
        }
        static void ConfirmView(Claim lease)
        {
            // A recovering terminal's mark is cleared once the client confirms the reconciled
            // view.
            if(lease.Recovering){ClearMark(lease);lease.Recovering=false;}
            lease.AwaitingView=false;RefreshReader(lease);
        }
        /// <summary>
        /// The turn's version equals its id only when the action committed, because Submit uses the
        /// request id as the new version.
        /// </summary>
        static void CompleteTurn(Claim lease,System.Guid id,System.Guid version)
        {
            if(version!=lease.View.Version)throw new InvalidDataException("Unconfirmed shared revision.");
            ClearMark(lease);lease.Turn=System.Guid.Empty;
            if(version==id)Publish(lease);
        }
        /// <summary>
        /// Grants a turn to the earliest queued reader at each idle core, writing the mark before
        /// sending Permit.
        /// </summary>
        static void GrantTurns(Claim[] live)
        {
            foreach(var reader in live)
            {
                if(reader.Queued==System.Guid.Empty||reader.AwaitingView||reader.Yielding||!claims.ContainsKey(reader.Token)
                    ||AtCore(reader.Core).Any(other=>other.Exclusive||other.Queued!=System.Guid.Empty&&other.Order<reader.Order))continue;
                try
                {
                    if(!SiteStillValid(reader,reader.Body.GetPosition()))
                    {
                        StopReader(reader,Refusal.Range);continue;
                    }
                    var current=reader.File.Current();
                    // Stale views, pending refreshes, request ids that collide with a book
                    // version, or an existing mark end the reader instead.
                    if(reader.Latest!=null||reader.View.Version!=current.Version||reader.Queued==current.Version||reader.Queued==current.Previous||File.Exists(LeasePath(reader.Core)))
                    {StopReader(reader,Refusal.Unresolved);continue;}
                    if(!current.CanRecord(reader.Player)){StopReader(reader,Refusal.CharacterLimit);continue;}
                    var permit=Message(Op.Permit,reader.Token);permit.Write(Key(reader.Queued));permit.Write(Key(current.Version));
                    WriteMark(LeasePath(reader.Core),reader.Player.ToString(CultureInfo.InvariantCulture));
                    reader.Turn=reader.Queued;reader.Queued=System.Guid.Empty;
                    reader.Holder.Send(permit);
                }
                catch(Exception e)
                {
                    Warn("Could not grant a storage action.",e);
                    if(reader.Exclusive)Drop(reader,false);
                    else StopReader(reader,Refusal.Unresolved);
                }
            }
        }
        /// <summary>
        /// Every other lease at the core whose view differs gets the writer's book as Latest.
        /// </summary>
        static void Publish(Claim writer)
        {
            foreach(var other in AtCore(writer.Core).ToArray())
                if(!ReferenceEquals(other,writer)&&!(other.View.Version==writer.View.Version)){other.Latest=writer.View;RefreshReader(other);}
        }
        /// <summary>
        /// Sends only the shelves that differ, then waits for Viewed before sending more.
        /// </summary>
        static void RefreshReader(Claim reader)
        {
            if(reader.Latest==null||reader.AwaitingView||reader.Yielding)return;
            try
            {
                if(!SiteStillValid(reader,reader.Body.GetPosition()))
                {
                    StopReader(reader,Refusal.Range);return;
                }
                var delta=BookFile.Difference(reader.View,reader.Latest);
                var refresh=Message(Op.Refresh,reader.Token);refresh.Write(Key(reader.View.Version));refresh.Write(reader.File.Encode(delta));
                reader.Holder.Send(refresh);
                reader.View=reader.Latest;reader.Latest=null;reader.AwaitingView=true;
            }
            catch(Exception e){Warn("Closed a reader that could not be updated.",e);StopReader(reader,Refusal.Unresolved);}
        }
        /// <summary>
        /// Host: creates in-process pipes when it also plays, adopts new peers and drops lost ones;
        /// client: tracks the server pipe and fails if it changes.
        /// </summary>
        static void Connect()
        {
            if(network.IsServer())
            {
                if(!network.IsDedicated()&&localClient==null){localClient=new Pipe(null,false);localHost=new Pipe(null,true);}
                foreach(var peer in network.GetPeers())
                    if(peer!=null&&peer.IsReady()&&peer.m_rpc.IsConnected()&&!connections.ContainsKey(peer.m_rpc))
                        connections.Add(peer.m_rpc,new Pipe(peer,true));
                foreach(var connection in new List<Pipe>(connections.Values))
                    if(!connection.Connected||network.GetPeer(connection.Peer.m_uid)!=connection.Peer)
                    {Lost(connection);connection.Stop();connections.Remove(connection.Rpc);}
                    else connection.Pump();
                localHost?.Pump();
            }
            else
            {
                var server=network.GetServerPeer();
                if(localClient==null&&server!=null&&server.IsReady()&&server.m_rpc.IsConnected())localClient=new Pipe(server,false);
                if(localClient!=null&&(server!=localClient.Peer||!localClient.Connected)){localClient.Stop();localClient=null;FailClient();}
            }
            localClient?.Pump();
        }
        /// <summary>
        /// Takes ZDO ownership and throws if the world does not grant it.
        /// </summary>
        static void Take(ZDO z){if(!z.IsOwner())z.SetOwner(ZDOMan.GetSessionID());if(!z.IsOwner())throw new IOException("Missing world authority.");}
        /// <summary>
        /// Finds the character behind a pipe: the local player for the host's own pipe, otherwise
        /// the character ZDO owned by that peer.
        /// </summary>
        static bool Visitor(Pipe c,out ZDO body,out long actor)
        {
            body=null;actor=0;if(!active||!network.IsServer()||!c.Connected||!PrivateWorld(network))return false;
            if(c.Peer==null)
            {
                if(!LocalReady||network.IsDedicated()||c!=localHost)return false;
                body=ZDOMan.instance.GetZDO(Me.GetZDOID());actor=Me.GetPlayerID();
                return body!=null&&body.IsValid()&&body.IsOwner()&&actor!=0&&body.GetLong(ZDOVars.s_playerID,0L)==actor;
            }
            var peer=c.Peer;if(peer.m_uid==0||network.GetPeer(peer.m_uid)!=peer||c.Rpc!=peer.m_rpc||peer.m_characterID.IsNone())return false;
            body=ZDOMan.instance.GetZDO(peer.m_characterID);if(body==null||!body.IsValid()||body.GetOwner()!=peer.m_uid)return false;
            // A peer player id of zero is accepted; otherwise it must match the character's.
            actor=body.GetLong(ZDOVars.s_playerID,0L);return actor!=0&&(peer.m_playerID==0||peer.m_playerID==actor);
        }
        /// <summary>
        /// Collects ZDOs from the sectors around pos, near and distant lists merged.
        /// </summary>
        static List<ZDO> Area(Vector3 pos)
        {
            var normal=new List<ZDO>();var distant=new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos),SimulationDistance.OriginalDistance,normal,distant);
            normal.AddRange(distant);return normal;
        }
        /// <summary>
        /// Every point must pass WardAccess; enabled guard stones by other creators covering any
        /// point must list the actor among their permitted ids.
        /// </summary>
        static bool Access(long actor,List<ZDO> area,IList<Vector3> points)
        {
            if(actor==0||points.Any(pos=>!WardAccess.Allows(actor,pos)))return false;
            var prefab=ZNetScene.instance.GetPrefab("guard_stone");
            var rules=prefab?prefab.GetComponentInChildren<PrivateArea>():null;
            // The radius comes from the guard stone prefab and must lie within (0, 64].
            if(!rules||rules.m_radius<=0||rules.m_radius>64)return false;
            var stone="guard_stone".GetStableHashCode();
            foreach(var z in area)
            {
                if(z==null||z.GetPrefab()!=stone||!z.GetBool(ZDOVars.s_enabled))continue;
                if(!z.IsValid())return false;
                if(z.GetLong(ZDOVars.s_creator)!=actor&&points.Any(p=>Utils.DistanceXZ(z.GetPosition(),p)<rules.m_radius))
                {
                    var count=z.GetInt(ZDOVars.s_permitted);
                    if(count<1||count>128)return false;
                    var allowed=false;for(var i=0;i<count;i++)if(z.GetLong("pu_id"+i)==actor)allowed=true;if(!allowed)return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Links or unlinks a lectern or shrine to a core, updating the book for shrines, the link
        /// counter and the world save.
        /// </summary>
        static Refusal Link(ZDO body,long actor,ZDO anchor,ZDO part,bool bind)
        {
            if(!PieceIs(anchor,"RS_RuneCore")||!PieceIs(part,"RS_RuneTerminal")&&!PieceIs(part,"RS_StorageModule"))return Refusal.Missing;
            var coreId=Id(IdentityOf(anchor));var nodeId=Id(IdentityOf(part));
            if(!Near(body.GetPosition(),part.GetPosition(),4)||!Near(anchor.GetPosition(),part.GetPosition(),Range)
                ||!Near(anchor.GetPosition(),body.GetPosition(),Range)||!Access(actor,Area(anchor.GetPosition()),new[]{body.GetPosition(),anchor.GetPosition(),part.GetPosition()}))return Refusal.Range;
            var blocking=AtCore(coreId).FirstOrDefault();
            // Any lease at the core blocks linking; a station lease is asked to yield.
            if(blocking!=null)return RequestTurn(blocking);
            // Binding to the same core again succeeds without change.
            var oldLink=part.GetString(Binding);if(bind&&oldLink==Key(coreId))return Refusal.None;
            if(bind&&oldLink!=""||!bind&&oldLink!=Key(coreId))return Refusal.Bound;
            var file=new BookFile(folder,world,coreId);
            if(file.Waiting||File.Exists(LeasePath(coreId)))return Refusal.Unresolved;
            Take(anchor);Take(part);
            // The first bind creates the book and registers the core; an unregistered core with an
            // existing book is refused.
            if(!anchor.GetBool(Registered)){if(!bind||file.Exists)return Refusal.Unresolved;file.Create();anchor.Set(Registered,true);}
            var book=file.Current();
            if(PieceIs(part,"RS_StorageModule"))
            {
                var updated=book.Next(System.Guid.NewGuid(),actor,0);
                if(bind)
                {
                    // A core holds at most 32 shrines.
                    if(updated.Shelves.Count>=BookFile.MaxModules)return Refusal.Full;
                    if(updated.Shelves.ContainsKey(nodeId))return Refusal.Unresolved;
                    file.Attach(updated,nodeId,part.GetInt(PublicTier,1));
                }
                else
                {
                    RunicStorage.Core.ModulePages shelf;
                    if(!updated.Shelves.TryGetValue(nodeId,out shelf))return Refusal.Unresolved;
                    // Unlinking needs every page empty.
                    if(Enumerable.Range(0,shelf.Count).Any(index=>shelf.ReadPage(index)!=null))return Refusal.NotEmpty;
                    part.Set(PublicTier,shelf.Tier);
                    updated.Shelves.Remove(nodeId);file.Detach(updated,nodeId);
                }
                file.Finish(updated.Version,actor,true);
                if(bind)part.Set(PublicTier,updated.Shelves[nodeId].Tier);
            }
            // The link counter never drops below zero.
            part.Set(Binding,bind?Key(coreId):"");anchor.Set(Links,Math.Max(0,anchor.GetInt(Links)+(bind?1:-1)));
            if(!bind)
            {
                // Unlinked pieces go to the acting player's owner, and the core too once no links
                // remain.
                part.SetOwner(body.GetOwner());
                if(anchor.GetInt(Links)==0)anchor.SetOwner(body.GetOwner());
            }
            if(!network.IsSaving())network.Save(true,false);
            return Refusal.None;
        }
        /// <summary>
        /// Validates only pages that differ from previous, or every page when previous is null.
        /// </summary>
        static void ValidatePages(RunicStorage.Core.ModulePages state,RunicStorage.Core.ModulePages previous)
        {
            var items=PageStorage.Empty(state.Tier);
            for(var i=0;i<state.Count;i++)if(!state.SamePage(i,previous))PageStorage.LoadInto(items,state,i);
            NativeItems.Validate(items);
        }
        /// <summary>
        /// Accepts only the 32-digit N format and rejects the empty GUID.
        /// </summary>
        static System.Guid Id(string text)
        {if(!System.Guid.TryParseExact(text,"N",out var id)||id==System.Guid.Empty)throw new InvalidDataException("Unknown ID.");return id;}
        static string Key(System.Guid id)=>id.ToString("N");static System.Guid GuidFrom(ZPackage p)=>Id(p.ReadString());
        /// <summary>
        /// Every message must be read to its last byte.
        /// </summary>
        static void End(ZPackage p){if(p.GetPos()!=p.Size())throw new InvalidDataException("Unexpected trailing data.");}
        /// <summary>
        /// Lengths must be 1 to limit and fit in the remaining bytes.
        /// </summary>
        static byte[] Block(ZPackage p,int limit){var count=p.ReadInt();if(count<1||count>limit||count>p.Size()-p.GetPos())throw new InvalidDataException("Invalid block length.");return p.ReadByteArray(count);}
        static ZPackage Message(Op type,System.Guid token){var p=new ZPackage();p.Write((byte)type);p.Write(Key(token));return p;}
    }
}
