/*
 * Finds the one core a local player may use from a position, collects its linked modules, and
 * applies item moves to them and optionally the player's inventory as one transaction. Resolve
 * accepts a core only when exactly one qualifies, then gathers that core's confirmed modules in a
 * fixed order and checks with Duo that the set is complete. Atomic hands Gate.Run a work delegate,
 * a recovery delegate and an error handler. The work delegate snapshots each module as a Change,
 * runs the caller's mutate, checks that the network is unchanged, commits, resolves again and
 * submits. The recovery delegate restores modules, player inventory and equipment, collecting
 * every failure.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RunicStorage.Core;
using RunicStorage.Friends;
using UnityEngine;

namespace RunicStorage {
  internal sealed class StorageService:IStorage {
    /// <summary>
    /// The session and world id that the cached handoffs belong to; Handoff clears the cache when
    /// either one differs.
    /// </summary>
    ZNet worldSession;
    long worldId;
    readonly Func<float>radius;
    /// <summary>
    /// Reset at the start of every Atomic call and set only by its error handler when a
    /// ModuleTooLargeException is reported.
    /// </summary>
    internal bool SizeRejected {get;private set;}
    /// <summary>
    /// Atomic refuses transactions that include the player while this is true.
    /// </summary>
    internal bool Saving=>Gate.CrossingSave(Time.frameCount);
    internal readonly TransactionGate Gate=new TransactionGate();
    /// <summary>
    /// Keyed by core Id, with one handoff per core for the current world.
    /// </summary>
    readonly Dictionary<string,CharacterHandoff>handoffs=new Dictionary<string,CharacterHandoff>();
    internal StorageService(Func<float>radius){this.radius=radius;}
    internal static bool Offline=>false;
    /// <summary>
    /// Limits use to the living local player, outside teleports and cutscenes, with a nonzero
    /// player id and Duo.LocalReady.
    /// </summary>
    static bool Active(Player player)=>player&&player==Player.m_localPlayer&&Duo.LocalReady
      &&!player.IsDead()&&!player.IsTeleporting()&&!player.InCutscene()&&player.GetPlayerID()!=0;
    static bool Ward(Player player,Vector3 position)=>
      PrivateArea.CheckAccess(position,0,false,true)&&WardAccess.Allows(player.GetPlayerID(),position);
    public bool Accessible(Player player,ZNetView view)=>!Gate.Faulted&&Active(player)&&view
      &&view.isActiveAndEnabled&&view.IsValid()&&Ward(player,view.transform.position);
    internal bool InReach(Player player,RunicNode node)=>node&&node.Valid&&Accessible(player,node.View)
      &&Rules.InRange(Vector3.Distance(player.transform.position,node.transform.position),player.m_maxInteractDistance);
    static string WorldKey(Player player)=>"RunicStorage.Transfer."+player.GetPlayerID();
    static string PlayerKey(RunicNode core)=>"RunicStorage."+ZNet.instance.GetWorldUID()+"."+core.Id;
    internal CharacterHandoff Handoff(RunicNode core){
      var world=ZNet.instance.GetWorldUID();
      // Reference comparison catches a new ZNet instance even when the world UID is the same.
      if(!ReferenceEquals(worldSession,ZNet.instance)||world!=worldId){
        handoffs.Clear();worldSession=ZNet.instance;worldId=world;
      }
      if(!handoffs.TryGetValue(core.Id,out var handoff))
        handoffs.Add(core.Id,handoff=new CharacterHandoff(Paths.ConfigPath,world,core.Id));
      return handoff;
    }
    internal bool Consistent(Player player,RunicNode core)=>player&&core&&core.Valid&&Duo.Holds(core);
    internal static RunicNode Module(Inventory inventory){return RunicNode.ByInventory.TryGetValue(inventory,out var n)&&n.Valid?n:null;}
    /// <summary>
    /// Returns null rather than choosing when two cores qualify, so a position between two networks
    /// is refused.
    /// </summary>
    public StorageNetwork Resolve(Player player,Vector3 position,string explicitCoreId=null){
      if(Gate.Faulted||!Active(player)||RunicNode.Loaded.Count==0)return null;
      var range=radius();RunicNode core=null;
      // Both the target position and the player must lie within the radius of the candidate core.
      foreach(var candidate in RunicNode.Loaded)
        if(candidate&&candidate.Valid&&candidate.Kind==NodeKind.Core
           &&(explicitCoreId==null||candidate.Id==explicitCoreId)
           &&Rules.InRange(Vector3.Distance(position,candidate.transform.position),range)
           &&Rules.InRange(Vector3.Distance(player.transform.position,candidate.transform.position),range)
           &&Accessible(player,candidate.View)){if(core)return null;core=candidate;}
      if(!core||!Ward(player,position)||!Ward(player,player.transform.position))return null;
      if(!Duo.Require(core,position))return null;
      var center=core.transform.position;
      // Ordinal ordering by Id gives the same array order on each call, which the SequenceEqual
      // checks in Atomic depend on.
      var inventories=RunicNode.Loaded
        .Where(n=>n&&n.Valid&&n.Kind==NodeKind.Module&&n.CoreId==core.Id
          &&Rules.InRange(Vector3.Distance(center,n.transform.position),range)&&Accessible(player,n.View))
        .OrderBy(n=>n.Id,StringComparer.Ordinal).Select(n=>n.Items).ToArray();
      foreach(var inventory in inventories)
        if(inventory==null||!Module(inventory).ConfirmedBy(core))return null;
      if(!Duo.Complete(core,inventories))return null;
      if(!Consistent(player,core))return null;
      // Epoch is -1 while the gate is busy.
      return new StorageNetwork{Id=core.Id,Epoch=Gate.Busy?-1:Gate.Epoch,Inventories=inventories,
        View=core.View,Position=center,Radius=range};
    }
    /// <summary>
    /// Holds one module's state, tier, revision and checkpoint from before mutate, and later
    /// prepares, commits, verifies or rolls back that module.
    /// </summary>
    sealed class Change {
      internal readonly RunicNode Node;
      internal readonly BeforeImage Before;
      readonly ModulePages original;
      readonly int tier;readonly long revision;
      ModulePages prepared;
      bool written,restored;
      internal BeforeImage Result {get;private set;}
      public Change(Inventory inventory){
        Node=Module(inventory);
        Before=Node.Checkpoint;
        // Refuses to start if the module already differs from its last checkpoint.
        if(Before.Changed())throw new InvalidDataException("Inventory modified outside owner transaction.");
        original=Node.State;tier=Node.Tier;revision=Node.Revision;
      }
      internal bool Prepare(){
        // The tier may stay the same or rise by exactly one. The grid must be 32 wide with 32 ×
        // height equal to the tier's backing slots; for example, 64 backing slots require height
        // 2.
        if(!Node.Valid||!CanWrite(Node)||Node.Revision!=revision||Node.Tier<tier||Node.Tier>tier+1
          ||Node.Items.GetWidth()!=ModuleFormat.Width||Node.Items.GetHeight()*ModuleFormat.Width!=Rules.GetTier(Node.Tier).BackingSlots
          ||!Rules.GetTier(Node.Tier).AllowsStackCount(Before.StackCount,Node.Items.NrOfItems())
          ||!Stored(Node,original))throw new InvalidDataException("Stale module, invalid upgrade or owner changed.");
        // Returns false for an untouched module, so it is neither committed nor submitted.
        if(Node.Tier==tier&&!Before.Changed())return false;
        Result=new BeforeImage(Node.Items,true,Before);
        prepared=PageStorage.Encode(Node.Items,Node.Tier,original,Before);return true;
      }
      internal void Commit(RunicNode core){
        // Commit throws instead of writing if the module's state, tier or ownership moved after
        // Prepare.
        if(!Node.Valid||!CanWrite(Node)||!Node.ConfirmedBy(core)||
           !ReferenceEquals(Node.State,original)||Node.Tier!=prepared.Tier||!Stored(Node,original)||Result.Changed())
          throw new IOException("Storage grant changed during commit.");
        written=true;Node.State=prepared;Node.Checkpoint=Result;
      }
      static bool CanWrite(RunicNode node)=>Duo.CanWrite(node);
      static bool Stored(RunicNode node,ModulePages state)=>ReferenceEquals(node.State,state)&&Duo.Holds(node);
      internal void ShowCommittedTier(){if(tier!=Node.Tier)Node.ShowTier();}
      internal bool Committed(RunicNode core){
        // A written module must now hold the prepared pages and Result checkpoint. An unwritten
        // one must still hold the original pages and Before.
        var expected=written?prepared:original;
        return Node.Valid&&ReferenceEquals(Node.State,expected)&&Node.Tier==expected.Tier
          &&ReferenceEquals(Node.Checkpoint,written?Result:Before)&&Node.ConfirmedBy(core)
          &&(written||!Before.Changed())&&Stored(Node,expected);
      }
      internal void Restore(RunicNode core){
        // Nothing is undone for a module that was not written, not upgraded and not modified.
        if(!written&&tier==Node.Tier&&!Before.Changed())return;
        Before.Restore();Node.Tier=tier;Node.State=original;Node.Checkpoint=Before;restored=true;}
      internal void NotifyRestored(){if(!restored)return;Node.ShowTier();NativeItems.Notify(Node.Items);}
      internal void VerifyRestored(RunicNode core){if(Before.Changed()||!ReferenceEquals(Node.State,original)
        ||Node.Tier!=tier||!ReferenceEquals(Node.Checkpoint,Before)||(written&&(!Node.ConfirmedBy(core)||!Stored(Node,original))))
        throw new IOException("Module changed during rollback.");}
    }
    /// <summary>
    /// Returns the value Gate.Run returns. Rollback is an optional extra undo step run inside
    /// recovery.
    /// </summary>
    public bool Atomic(Player player,Vector3 position,string coreId,bool includePlayer,
        Func<IReadOnlyList<Inventory>,bool> mutate,Action rollback=null){
      SizeRejected=false;
      if(!Duo.CanStart(coreId))return false;
      // An empty core id is refused, and so is a player-inclusive move while Saving is true.
      if(string.IsNullOrEmpty(coreId)||includePlayer&&Saving)return false;
      Change[]changes=null;BeforeImage actor=null;ItemDrop.ItemData[]equipped=null;
      RunicNode core=null;bool started=false;
      return Gate.Run(Gate.Issue(),
        ()=>{
          var network=Resolve(player,position,coreId);if(network==null)return false;
          core=network.View.GetComponent<RunicNode>();
          changes=network.Inventories.Select(i=>new Change(i)).ToArray();
          if(includePlayer){
            var inv=player.GetInventory();
            if(!BackpackBinding.Matches(player,inv)||!NativeItems.ValidLayout(inv))return false;
            actor=new BeforeImage(inv);
            // Records equipped items so recovery can equip them again.
            equipped=actor.Inventory.GetAllItems().Where(player.IsItemEquiped).ToArray();
          }
          // Recovery returns early until this is set, since nothing was snapshotted before this
          // point.
          started=true;
          if(!mutate(network.Inventories))return false;
          var after=Resolve(player,position,coreId);
          // The core view and the ordered module list must match the pre-mutate network, and the
          // player's inventory must keep its binding, size and layout.
          if(after==null||!ReferenceEquals(after.View,network.View)||!network.Inventories.SequenceEqual(after.Inventories)
            ||(actor!=null&&(!BackpackBinding.Matches(player,actor.Inventory)||!actor.SameDimensions||!NativeItems.ValidLayout(actor.Inventory))))
            return false;
          // When the player's inventory changed, a new image of it is passed on as undo, with
          // revert set to true.
          var revert=actor!=null&&actor.Changed();
          var undo=revert?new BeforeImage(actor.Inventory):actor;
          var dirty=changes.Where(c=>c.Prepare()).ToArray();
          foreach(var c in dirty)c.Commit(core);
          if(!NativeItems.NotifyCommitted(dirty.Select(c=>c.Result).ToArray(),undo,revert))return false;
          // Resolves a third time after notifications, to catch changes made while they ran.
          var final=Resolve(player,position,coreId);
          if(final==null||!ReferenceEquals(final.View,network.View)||!network.Inventories.SequenceEqual(final.Inventories)
             ||(undo!=null&&!BackpackBinding.Matches(player,undo.Inventory)))return false;
          foreach(var c in changes)if(!c.Committed(core))return false;
          if(dirty.Length!=0&&!Duo.Submit(core,position,revert,dirty.Select(c=>c.Node).ToArray()))return false;
          // Tier visuals update only once Duo reports the save.
          if(dirty.Length!=0)Duo.OnSaved(()=>{foreach(var c in dirty)c.ShowCommittedTier();});
          return true;
        },
        ()=>{
          if(!started)return;
          var errors=new List<Exception>();
          // Catches each failure so later restore steps still run, and gathers all of them.
          static void Restore(Action a,ref List<Exception>e){try{a();}catch(Exception x){e.Add(x);}}
          foreach(var c in changes)Restore(()=>c.Restore(core),ref errors);
          if(actor!=null)Restore(()=>{if(actor.Changed())actor.Restore();
            // Equip flag is cleared before EquipItem, and any item that cannot be equipped again
            // becomes a recovery error.
            BackpackBinding.Restore(player,actor.Inventory);foreach(var item in equipped)if(!player.IsItemEquiped(item)){item.m_equipped=false;if(!player.EquipItem(item,false))throw new IOException("Could not restore equipped item.");}},ref errors);
          if(rollback!=null)Restore(rollback,ref errors);
          foreach(var c in changes)Restore(c.NotifyRestored,ref errors);
          if(actor!=null){
            Restore(()=>BackpackBinding.Restore(player,actor.Inventory),ref errors);
            // Binding is restored both before and after Notify in case notification alters it.
            Restore(()=>NativeItems.Notify(actor.Inventory),ref errors);Restore(()=>BackpackBinding.Restore(player,actor.Inventory),ref errors);
            // Recovery throws if the player's inventory still differs after the earlier steps,
            // restoring it first.
            Restore(()=>{if(actor.Changed(true)){actor.Restore();throw new IOException(
              "Unexpected player inventory changes during recovery.");}},ref errors);
          }
          foreach(var c in changes)Restore(()=>c.VerifyRestored(core),ref errors);
          // All failures are thrown together as one AggregateException.
          if(errors.Count!=0)throw new AggregateException("Recovery failed. Storage disabled.",errors);
        },e=>{if(e is ModuleTooLargeException)SizeRejected=true;else Debug.LogError("[RunicStorage] "+e);});
    }
  }
}
