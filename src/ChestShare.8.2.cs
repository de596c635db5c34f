/*
 * On a dedicated server, this code intercepts routed RPCs aimed at shared chests whose objects are
 * not loaded there, and answers stored-request, session, acknowledgement and open/take-all/stack
 * calls from the chest's data. Other calls go to the native handback path, which builds a
 * NativeTransfer per chest, queues packets and closes the shared book before any player gets the
 * chest back. Closing writes a recovery journal, saves a closed-book file, then stamps fence
 * fields on the ZDO; NativeHeld and the durable journal mark held chests until that is confirmed.
 * On clients, drops from shared chests are stamped with a source string, and picking one up
 * creates a pickup record. A confirmed refund receipt is later offset against those pickup
 * records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Inventory
{
	public static partial class ChestShare
	{
		/// <summary>
		/// Returns true to let the game handle the packet and false to swallow it. Packets pass
		/// through when data mode is off, there is no target ZDO, the chest is unknown, or its
		/// instance is loaded in the scene. Once past those checks, every path through the try,
		/// exceptions included, swallows the packet.
		/// </summary>
		static bool HandleData(ZRoutedRpc.RoutedRPCData packet)
		{
			if (!DedicatedData || packet.m_targetZDO.IsNone())
				return true;

			DataChest data;
			if (!DataChests.TryGetValue(packet.m_targetZDO, out data)
				|| ZNetScene.instance.FindInstance(data.Zdo) != null)
				return true;

			data.Wards.Begin();
			// A chest that is neither sequenced here nor in a native transfer is left to the game.
			if (!SequencerData(data) && !NativeTransfers.ContainsKey(data.Zdo.m_uid))
				return true;

			long sender = packet.m_senderPeerID;
			int method = packet.m_methodHash;
			ZPackage pkg = packet.m_parameters;
			NativeTransfer active;
			// While a handback's close is still unconfirmed, every call for that chest is dropped.
			if (NativeTransfers.TryGetValue(data.Zdo.m_uid, out active) && !active.Close.Confirmed)
				return false;

			try
			{
				// Packages over 1048576 bytes (1 MiB) are dropped unread.
				if (pkg == null || pkg.Size() > 1048576)
					return false;
				if (method == ReqRpc.GetStableHashCode() || method == OperationRpc.GetStableHashCode())
				{
					ChestRequest request;
					// Reads as (OperationVersion != 0) != (method is OperationRpc), so ReqRpc must
					// carry version 0 and OperationRpc a nonzero version. For example, version 2
					// sent on ReqRpc gives true != false and is rejected.
					if (!ChestShareRules.TryRequest(pkg.ReadPackage().GetArray(), out request, false)
						|| request.OperationVersion != 0 != (method == OperationRpc.GetStableHashCode()))
						return false;
					ServeStored(null, data.Zdo, data, sender, request);
				}
				else if (method == SessionRpc.GetStableHashCode())
				{
					if (!SequencerData(data))
						return false;
					// A false flag ends the sender's session. A true flag renews it for 3 seconds,
					// but only after AuthorizedData passes with 106f, not the 5f used for open
					// requests below.
					if (!pkg.ReadBool())
						data.Sessions.Remove(sender);
					else if (AuthorizedData(data, sender, Sender(sender), false, 106f))
					{
						data.Sessions[sender] = Now + 3.0;
						SendData(data, sender, CapabilityRpc, 6);
					}
				}
				else if (method == AckRpc.GetStableHashCode())
				{
					if (!SequencerData(data))
						return false;
					ZPackage ack = pkg.ReadPackage();
					// The acknowledged chest is named by a long and a uint, and must match this
					// chest's current identity.
					ZDOID identity = new ZDOID(ack.ReadLong(), ack.ReadUInt());
					List<long> ids;
					Who actor = Sender(sender);
					bool exists;
					ChestLedger ledger = ReadLedger(data.Zdo, out exists);
					if (identity != Identity(data.Zdo) || actor == null || !exists || !ChestAckRules.TryDecode(ack.ReadByteArray(), out ids))
						return false;
					// The owner state is rebuilt from the stored ledger before pruning the ids
					// this player acknowledged. Applied replies are rewritten only when at least
					// one entry was pruned.
					data.Owner.Reset(ledger, Now);
					if (data.Owner.Prune(actor.PlayerId, ids, Now) > 0)
						WriteApplied(data.Zdo, data.Owner);
				}
				else if (method == "RPC_RequestOpen".GetStableHashCode() || method == "RPC_RequestTakeAll".GetStableHashCode() || method == "RPC_RequestStack".GetStableHashCode())
				{
					// During a handback, requests are forwarded once the chest has been
					// transferred. Until then the matching response is sent with false, so the
					// client is refused rather than left waiting.
					if (NativeTransfers.ContainsKey(data.Zdo.m_uid))
					{
						if (NativeTransfers[data.Zdo.m_uid].Transferred)
							BeginNative(data, packet);
						else
							SendData(data, sender, method == "RPC_RequestOpen".GetStableHashCode() ? "RPC_OpenResponse"
								: method == "RPC_RequestTakeAll".GetStableHashCode() ? "RPC_TakeAllResponse" : "RPC_StackResponse", false);
						return false;
					}
					Who requester = Sender(sender);
					// The first parameter is the player id the client claims, and it must equal
					// the id known for the sending peer.
					long expected = pkg.ReadLong();
					bool opening = method == "RPC_RequestOpen".GetStableHashCode();
					string response = opening ? "RPC_OpenResponse" : method == "RPC_RequestTakeAll".GetStableHashCode()
						? "RPC_TakeAllResponse" : "RPC_StackResponse";
					if (requester == null || requester.PlayerId != expected || !AuthorizedData(data, sender, requester, false, 5f))
					{
						SendData(data, sender, response, false);
						return false;
					}
					data.Sessions[sender] = Now + 3.0;
					// Forcing the ZDO to the sender first gives the client the chest data before
					// the capability and response messages arrive.
					ZDOMan.instance.ForceSendZDO(sender, data.Zdo.m_uid);
					SendData(data, sender, CapabilityRpc, 6);
					// Opening is answered true. Take-all and stack are answered false, and the
					// action is then signalled through ActionRpc with 1 for take-all or 2 for
					// stack.
					if (opening)
						SendData(data, sender, response, true);
					else
					{
						SendData(data, sender, response, false);
						SendData(data, sender, ActionRpc, response == "RPC_TakeAllResponse" ? 1 : 2);
					}
					Bypassed++;
				}
				else
					BeginNative(data, packet);
			}
			catch (Exception ex)
			{
				// Only the exception type is logged, and the packet is still swallowed by the
				// return below.
				MwLog.Debug("chest data packet ignored: " + ex.GetType().Name);
			}

			return false;
		}
		/// <summary>
		/// Loads the player's saved pickup records from PickupKey and retains each one
		/// ChestDropRules accepts that is not already in Pickups, marking it for reconciliation. If
		/// the rules ask to keep the raw text, or the JSON fails to parse, the text is copied under
		/// the unread key, but an existing unread copy is never overwritten.
		/// </summary>
		static void RestorePickups(Player p)
		{
			string text;
			if (p == null || !p.m_customData.TryGetValue(PickupKey, out text))
				return;
			try
			{
				bool keepRaw;
				foreach (SavedTransfer r in ChestDropRules.Restorable(JsonConvert.DeserializeObject<List<SavedTransfer>>(text),
					p.GetPlayerID(), t => Pickups.Contains(t.WorldId, t.PlayerId, t.ChestUser, t.ChestObject, t.Id), out keepRaw))
				{
					Pickups.Retain(r);
					ReconcilePickups.Add(r.Id);
				}
				if (keepRaw && !p.m_customData.ContainsKey("miteren.cyribex.inventory.chest_pickups.unread"))
					p.m_customData["miteren.cyribex.inventory.chest_pickups.unread"] = text;
			}
			catch (JsonException)
			{
				if (!p.m_customData.ContainsKey("miteren.cyribex.inventory.chest_pickups.unread"))
					p.m_customData["miteren.cyribex.inventory.chest_pickups.unread"] = text;
				MwLog.Debug("chest pick-up records could not be restored");
			}
		}
		/// <summary>
		/// Builds the source string that drops from this chest are stamped with. It returns null
		/// unless this peer owns a valid chest with no destroyed-loot prefab, an identity, and
		/// applied replies that ChestDropRules says warrant marks. When a world/player reference
		/// can be read, that reference is included in the string.
		/// </summary>
		static string DropSource(Container c)
		{
			try
			{
				if (c == null || c.m_nview == null || !c.m_nview.IsValid()
					|| !c.m_nview.IsOwner() || c.m_destroyedLootPrefab != null)
					return null;
				ZDO chest = c.m_nview.GetZDO();
				ZDOID id = Identity(chest);
				if (id.IsNone())
					return null;
				bool absent;
				List<ChestReply> book = ReadApplied(chest, out absent);
				if (!ChestDropRules.Marks(absent, book))
					return null;
				long world, player;
				return ChestDropRules.Reference(absent, book, out world, out player)
					? ChestDropRules.Source(id.UserID, id.ID, world, player)
					: ChestDropRules.Source(id.UserID, id.ID);
			}
			catch (Exception ex)
			{
				MwLog.Debug("chest drops not marked: " + ex.GetType().Name);
				return null;
			}
		}
		/// <summary>
		/// Stamps a spawned drop with the current _dropSource, but only when this peer owns the
		/// drop's ZDO.
		/// </summary>
		static void MarkDrop(ItemDrop drop)
		{
			string source = _dropSource;
			if (source == null || drop == null)
				return;
			try
			{
				ZNetView view = drop.GetComponent<ZNetView>();
				if (view != null && view.IsValid() && view.IsOwner())
					view.GetZDO().Set(DropSourceHash, source);
			}
			catch (Exception ex)
			{
				MwLog.Debug("chest drop not marked: " + ex.GetType().Name);
			}
		}
		/// <summary>
		/// Returning true lets the pickup go ahead and false blocks it; picked is set only for a
		/// recorded pickup. Servers, other pickers and unmarked drops pass untouched. A marked drop
		/// is blocked if its source does not parse, the record cap is reached, it holds no items,
		/// or its pack/unpack round trip changes key or stack. On an exception, unmarked drops
		/// still pass and marked ones are blocked.
		/// </summary>
		static bool PickingUp(Humanoid picker, GameObject go, out PickedDrop picked)
		{
			picked = null;
			Player local = Player.m_localPlayer;
			if (local == null || (object)picker != local || go == null || ZNet.instance == null || ZNet.instance.IsServer())
				return true;
			bool marked = false;
			try
			{
				ZNetView view = go.GetComponent<ZNetView>();
				if (view == null || !view.IsValid() || !view.IsOwner())
					return true;
				string source = view.GetZDO().GetString(DropSourceHash, "");
				if (string.IsNullOrEmpty(source))
					return true;
				marked = true;
				long user, world, chestPlayer;
				uint id;
				if (!ChestDropRules.TrySource(source, out user, out id, out world, out chestPlayer))
					return false;
				// A player other than the one whose records were loaded gets its pending records
				// restored before counting.
				if (local != _loadedPlayer)
					RestorePending(local);
				long playerId = local.GetPlayerID();
				// Pickups still in flight count against the cap through _pickupReservations, which
				// PickedUp releases.
				if (!ChestDropRules.MayRecord(Pickups.CountFor(playerId) + _pickupReservations))
					return false;
				ItemDrop drop = go.GetComponent<ItemDrop>();
				if (drop == null)
					return false;
				drop.Load();
				ItemDrop.ItemData item = drop.m_itemData;
				if (item == null || item.m_stack <= 0)
					return false;
				byte[] bytes = Pack(item);
				ItemDrop.ItemData copy = Unpack(bytes);
				if (copy == null || !ChestOperationRules.RoundTrips(Key(item), item.m_stack, Key(copy), copy.m_stack))
					return false;
				// The record id joins two Ids.Next values: the first fills the high 32 bits and
				// the second, as a uint, the low 32. For example, 1 and 2 give 0x0000000100000002.
				SavedTransfer r = ChestDropRules.PickUp(((long)Ids.Next() << 32) | (uint)Ids.Next(), playerId,
					ZNet.instance.GetWorldUID(), user, id, world, chestPlayer, Key(copy), bytes, item.m_stack);
				if (r == null)
					return false;
				// Before holds how many units of this item the inventory had, so PickedUp can
				// measure what actually arrived.
				picked = new PickedDrop { Player = local, Item = item, Record = r, Before = Units(local.GetInventory(), item) };
				_pickupReservations++;
				return true;
			}
			catch (Exception ex)
			{
				MwLog.Debug("chest drop pick-up deferred: " + ex.GetType().Name);
				return !marked;
			}
		}
		static void PickedUp(PickedDrop picked)
		{
			if (picked == null)
				return;
			try
			{
				global::Inventory inv = picked.Player.GetInventory();
				SavedTransfer r = picked.Record;
				// Only units that really arrived are counted, capped at the record amount. For
				// example, a record of 5, Before of 3 and 6 now gives moved 3, and the shortfall
				// of 2 is passed to ChestDropRules.Less.
				int moved = Math.Min(r.Amount, Units(inv, picked.Item) - picked.Before);
				if (moved <= 0)
					return;
				if (moved < r.Amount)
					r = ChestDropRules.Less(r, r.Amount - moved);
				Pickups.Retain(r);
				// Non-stackable items still in the inventory are tagged with a take identity that
				// links them to this record.
				if (picked.Item.m_shared.m_maxStackSize <= 1 && inv.ContainsItem(picked.Item))
					picked.Item.m_customData[TakeIdentityKey]
						= TakeIdentity(r.WorldId, r.ChestUser, r.ChestObject, r.PlayerId, r.Id);
				SavePending(picked.Player);
				MwLog.Debug("chest drops picked up, counted on puts: 0 recorded as a take: " + moved);
			}
			catch (Exception ex)
			{
				MwLog.Warn("chest drop pick-up not counted: " + ex.GetType().Name);
			}
			finally
			{
				// The reservation is released on every path, including the early return when
				// nothing moved.
				_pickupReservations--;
			}
		}
		/// <summary>
		/// Only confirmed kind-1 receipts with zero compensation are offset against pickups; all
		/// others go straight to Compensate. The matched pickups must come from the same world,
		/// player and chest, be awaiting reconciliation and hold an equivalent item. The amount
		/// offered is the receipt amount minus what ChestSettle.PutBack returns for the reply.
		/// </summary>
		static bool CompensateOffset(Player player, SavedTransfer receipt, ReceiptState state)
		{
			if (state != ReceiptState.Confirmed || receipt.Kind != 1 || receipt.Compensation != 0)
				return Compensate(player, receipt, state, null);
			int origin = receipt.Collected;
			List<SavedTransfer> set = new List<SavedTransfer>();
			List<SavedTransfer> used = new List<SavedTransfer>();
			string source = ChestReceiptRules.Source(receipt.WorldId, receipt.ChestUser, receipt.ChestObject, receipt.PlayerId);
			try
			{
				ItemDrop.ItemData item = Unpack(receipt.Item);
				ChestRequest request;
				ChestReply reply;
				if (item != null && ChestShareRules.TryRequest(receipt.Wire, out request, true)
					&& ChestShareRules.TryReply(receipt.Outcome, out reply))
				{
					set = Pickups.Items.Where(r => r.WorldId == receipt.WorldId && r.PlayerId == receipt.PlayerId
						&& r.ChestUser == receipt.ChestUser && r.ChestObject == receipt.ChestObject
						&& ReconcilePickups.Contains(r.Id) && SameItem(r, item, request)).ToList();
					List<SavedTransfer> remains;
					ChestDropRules.Offset(receipt, receipt.Amount - ChestSettle.PutBack(receipt.Amount, reply),
						set, out remains, out used);
					foreach (SavedTransfer r in remains)
						Pickups.Retain(r);
					foreach (SavedTransfer r in used)
						Pickups.Confirm(r.WorldId, r.PlayerId, source, ChestReceiptRules.Token(r.Id));
				}
			}
			catch (Exception ex)
			{
				MwLog.Debug("chest pick-ups not set against a refund: " + ex.GetType().Name);
			}
			// On success, used pickups leave the reconcile set. On failure, the receipt is
			// restored to its entry Collected value and retained, and every matched pickup is
			// retained again.
			if (Compensate(player, receipt, state, null))
			{
				foreach (SavedTransfer r in used)
					ReconcilePickups.Remove(r.Id);
				return true;
			}
			receipt.Collected = origin;
			Receipts.Retain(receipt);
			foreach (SavedTransfer r in set)
				Pickups.Retain(r);
			return false;
		}
		static bool SameItem(SavedTransfer record, ItemDrop.ItemData item, ChestRequest request)
		{
			ChestReply reply;
			if (!ChestShareRules.TryReply(record.Outcome, out reply))
				return false;
			// The taken item is unpacked from the reply stored in the pickup record, and is
			// compared with the refund item using the rules for the request.
			ItemDrop.ItemData taken = Unpack(reply.Data as byte[]);
			return taken != null && CompensationEquivalent(taken, item, request);
		}
		static ContainerPrefabInfo ContainerPrefab(int hash)
		{
			ZNetScene scene = ZNetScene.instance;
			if (scene == null)
				return null;
			// The cache is given the scene and its named-prefab count before each lookup. Misses
			// are filled by ReadContainerPrefab.
			ContainerPrefabs.Reset(scene, scene.m_namedPrefabs, scene.m_namedPrefabs.Count);
			return ContainerPrefabs.Get(hash, ReadContainerPrefab);
		}
		static ContainerPrefabInfo ReadContainerPrefab(int hash)
		{
			GameObject prefab = ZNetScene.instance.GetPrefab(hash);
			Container c = prefab != null ? prefab.GetComponent<Container>() : null;
			if (c == null)
				return null;
			Piece piece = c.GetComponent<Piece>();
			// Wagons, containers with a root override and tombstones are unsupported. A piece
			// container is supported only if it also has WearNTear.
			bool supported = c.m_wagon == null && c.m_rootObjectOverride == null
				&& c.GetComponent<TombStone>() == null
				&& (piece == null || c.GetComponent<WearNTear>() != null);
			bool generated = c.m_defaultItems != null && c.m_defaultItems.m_drops != null
				&& c.m_defaultItems.m_drops.Count > 0;
			return new ContainerPrefabInfo { Container = c, Supported = supported,
				Eligible = ChestEligibilityRules.Prefab(supported, piece != null, generated) };
		}
		static bool PreviouslyShared(ZDO zdo)
		{
			// Any trace of earlier sharing counts: an identity, the sequenced flag, fence value 1
			// or a durable native hold.
			return !Identity(zdo).IsNone() || zdo.GetBool(SequencedHash, false)
				|| zdo.GetInt(FenceHash, 0) == 1 || DurableNativeHold(zdo);
		}
		static bool CanEnroll(ZDO zdo)
		{
			ContainerPrefabInfo prefab = ContainerPrefab(zdo.GetPrefab());
			return prefab != null && prefab.Supported && ChestEligibilityRules.Instance(
				prefab.Eligible, zdo.GetLong(ZDOVars.s_creator, 0L), PreviouslyShared(zdo));
		}
		static bool NativeFrozen(ZDOID id)
		{
			// The in-memory set is checked first. A missing ZDOMan or ZDO falls through to
			// DurableNativeHold, which is false for null.
			if (NativeHeld.Contains(id))
				return true;
			return DurableNativeHold(ZDOMan.instance?.GetZDO(id));
		}
		static bool DurableNativeHold(ZDO zdo)
		{
			// Durable holds exist only on a dedicated server. They are read from the uncertain
			// flag and the recovery journal bytes.
			return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated()
				&& zdo != null && ChestNativeRules.Held(zdo.GetBool(UncertainHash, false),
					zdo.GetByteArray(RecoveryHash, null));
		}
		static bool HandedBack(ZDO zdo)
		{
			// Matches the state CloseNative stamps on success: not sequenced, a nonzero native
			// token and fence 2.
			return zdo != null && !zdo.GetBool(SequencedHash, false)
				&& zdo.GetLong(NativeHash, 0L) != 0L && zdo.GetInt(FenceHash, 0) == 2;
		}
		static bool NativeWaiting(Container c)
		{
			return c.m_nview.GetZDO().GetLong(NativeHash, 0L) != 0L
				&& c.m_nview.GetZDO().GetOwner() == Server;
		}
		static bool ProtocolPatchesReady()
		{
			// Gathers every static non-public method marked HarmonyPatch in the three patch
			// classes. The named methods must all be among them, and each must be registered under
			// this instance's Harmony id as a prefix, postfix, transpiler or finalizer.
			MethodInfo[] required = new[] { typeof(Patches), typeof(DataPatches), typeof(NativePatches) }
				.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic))
				.Where(m => m.IsDefined(typeof(HarmonyPatch), false))
				.ToArray();
			if (!new[] { "ZdoDataPre", "OwnerPre", "ItemsWritePre", "RoutedPre", "TakeAllRequestPost",
				"ShutdownPre", "NewConnectionPost", "DataDestroyedPre", "HandleDataPre", "NativeOwnerInternalPre", "NativeOwnerPost" }
				.All(name => required.Any(m => m.Name == name)))
				return false;

			HashSet<MethodInfo> patched = new HashSet<MethodInfo>(
				Harmony.GetAllPatchedMethods()
					.Select(Harmony.GetPatchInfo)
					.Where(p => p != null)
					.SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
					.Where(p => p.owner == _harmony.Id)
					.Select(p => p.PatchMethod));
			return required.Length > 0 && required.All(patched.Contains);
		}
		static void RecoverNative(DataChest data)
		{
			ZDO zdo = data.Zdo;
			if (NativeTransfers.ContainsKey(zdo.m_uid))
				return;
			// Rebuilds a handback from the recovery journal. Chests without a journal or an
			// identity are only added to NativeOnly.
			ChestNativeClose close = ChestNativeClose.Read(zdo.GetByteArray(RecoveryHash, null), false);
			if (close == null || Identity(zdo).IsNone())
			{
				NativeOnly.Add(zdo.m_uid);
				return;
			}
			if (!Owns(zdo))
				zdo.SetOwner(Server);
			// The epoch advances by one and throws on overflow. The random token is forced odd, so
			// it is never 0, which HandedBack and NativeWaiting treat as no token. The owner
			// revision wraps within ushort.
			NativeTransfer transfer = new NativeTransfer { Zdo = zdo, Id = zdo.m_uid,
				Identity = Identity(zdo), Close = close, Epoch = checked(zdo.GetLong(EpochHash, 0L) + 1L),
				Token = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) | 1L,
				OwnerRevision = unchecked((ushort)(zdo.OwnerRevision + 1)) };
			NativeTransfers.Add(zdo.m_uid, transfer);
			NativeHeld.Add(zdo.m_uid);
			CloseNative(transfer);
		}
		static bool FilterNativeHeld(ref ZPackage pkg)
		{
			if (ZNet.instance == null || !ZNet.instance.IsServer() || !ZNet.instance.IsDedicated()
				|| pkg == null)
				return true;
			try
			{
				byte[] raw = pkg.GetArray();
				// Records of durably held chests are filtered out of the outgoing package, and the
				// package is replaced only when Filter returned a different array. A failure while
				// filtering returns false.
				byte[] next = ZdoRecordRules.Filter(raw, (user, id) => DurableNativeHold(ZDOMan.instance?.GetZDO(new ZDOID(user, id))));
				if (!ReferenceEquals(next, raw))
					pkg = new ZPackage(next);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
		static void BindNativeServer(ZNetPeer peer)
		{
			peer.m_rpc.Register<ZPackage>(NativeReadyRpc, (rpc, pkg) => OnNativeReady(peer, pkg));
		}
		static void BindNativeClient(ZNetPeer server)
		{
			server.m_rpc.Register<ZPackage>(NativePrepareRpc, (rpc, pkg) => OnNativePrepare(pkg));
			server.m_rpc.Register<ZPackage>(NativeExecuteRpc, (rpc, pkg) => OnNativeExecute(pkg));
		}
		static void BeginNative(DataChest data, ZRoutedRpc.RoutedRPCData packet)
		{
			// Only packets addressed to the server peer with parameters are handled.
			if (!DedicatedData || packet.m_targetPeerID != Server || packet.m_parameters == null)
				return;
			ZDO zdo = data.Zdo;
			ZNetPeer peer = ZNet.instance.GetPeer(packet.m_senderPeerID);
			bool ready = peer != null && peer.IsReady();
			bool near = peer != null && PeerInDataArea(zdo, peer);
			NativeTransfer transfer;
			if (!NativeTransfers.TryGetValue(zdo.m_uid, out transfer))
			{
				if (!ChestNativeRules.MayBegin(packet.m_methodHash, ready, near))
				{
					// A call that cannot start a handback may still be a snow step. Its capped
					// value is written only when this peer owns the ZDO and the value differs.
					if (ChestNativeRules.Step(packet.m_methodHash, ready, near) == ChestNativeRules.NativeStep.Snow
						&& ChestNativeRules.TrySnow(packet.m_parameters.GetArray(), out float cap)
						&& Owns(zdo) && zdo.GetFloat(ZDOVars.s_snow, 0f) != cap)
						Own.Set(zdo, ZDOVars.s_snow, cap);
					return;
				}
				ChestNativeClose close = ChestNativeClose.Read(StoredItems(zdo),
					Uncertain.Contains(zdo.m_uid) || zdo.GetBool(UncertainHash, false));
				if (close == null)
					return;
				MwLog.Info("chest " + zdo.m_uid + " handed back to a player for " + ChestNativeRules.Name(packet.m_methodHash));
				transfer = new NativeTransfer { Zdo = zdo, Id = zdo.m_uid, Identity = Identity(zdo),
					Close = close, Epoch = checked(zdo.GetLong(EpochHash, 0L) + 1L),
					Token = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) | 1L,
					OwnerRevision = unchecked((ushort)(zdo.OwnerRevision + 1)),
					Began = Now };
				NativeRest inherited;
				// A recent earlier handback passes on its repeat count, adjusted by the time since
				// it was released.
				if (NativeRests.TryGetValue(zdo.m_uid, out inherited))
					transfer.Repeats = ChestNativeRules.Repeats(inherited.Repeats, Now - inherited.Released);
				NativeTransfers.Add(zdo.m_uid, transfer);
				NativeHeld.Add(zdo.m_uid);
				CloseNative(transfer);
			}
			// A transfer whose ZDO, id or identity no longer matches this chest is ignored.
			if (transfer.Zdo != zdo || zdo.m_uid != transfer.Id || Identity(zdo) != transfer.Identity)
				return;
			if (transfer.Transferred)
			{
				if (ChestNativeRules.MayForward(packet.m_methodHash, ready, near))
					ForwardNative(transfer, packet);
				return;
			}
			if (!ChestNativeRules.MayBegin(packet.m_methodHash, ready, near))
				return;
			// The queued request gets its own copy of the parameters, so later reads of the
			// incoming package cannot change it.
			ZRoutedRpc.RoutedRPCData request = new ZRoutedRpc.RoutedRPCData
			{
				m_msgID = packet.m_msgID, m_senderPeerID = packet.m_senderPeerID,
				m_targetPeerID = packet.m_targetPeerID, m_targetZDO = packet.m_targetZDO,
				m_methodHash = packet.m_methodHash, m_parameters = new ZPackage(packet.m_parameters.GetArray())
			};
			if (!transfer.Queue.Add(request.m_senderPeerID, request.m_msgID,
				request.m_parameters.Size(), request))
				MwLog.Debug("chest native queue full or duplicate request");
			// The sender is offered the chest only once the close is confirmed and no peer has
			// been chosen.
			if (transfer.Close.Confirmed && transfer.Peer == 0L)
				OfferNative(transfer, packet.m_senderPeerID);
		}
		static void CloseNative(NativeTransfer transfer)
		{
			ZDO zdo = transfer.Zdo;
			// Attempts are capped at 6, and CloseRetry turns the count into the next retry time.
			transfer.CloseAttempts = Math.Min(6, transfer.CloseAttempts + 1);
			transfer.Next = Now + ChestNativeRules.CloseRetry(transfer.CloseAttempts);
			// The recovery journal must be written and read back before anything is published;
			// otherwise the handback stays held and is retried later.
			if (!transfer.Close.Hold(bytes => Own.Set(zdo, RecoveryHash, bytes),
				() => zdo.GetByteArray(RecoveryHash, null), () => MarkUncertain(zdo)))
			{
				MwLog.WarnOnce("chest-native-close:" + transfer.Id,
					"chest native handback held: recovery journal not confirmed");
				return;
			}
			transfer.Close.Publish(() =>
			{
				ChestClosedStore ended = ClosedBooks();
				ended.Close(transfer.Identity.UserID, transfer.Identity.ID, transfer.Epoch,
					zdo.GetLong(LostEpochHash, 0L), transfer.Close.Book.Applied, UnixNow);
				_closedDirty = true;
				byte[] expected = ended.Encode();
				// The closed book is saved, reloaded and checked for its epoch and byte-identical
				// encoding. On a mismatch, _closedDirty stays true and publication is not
				// confirmed.
				ChestClosedFiles.Save(ClosedPath(_closedWorld), ended);
				ChestClosedStore onDisk = ChestClosedFiles.Load(ClosedPath(_closedWorld));
				ChestClosedStore.Book saved = onDisk.Find(transfer.Identity.UserID, transfer.Identity.ID);
				if (saved == null || saved.Epoch != transfer.Epoch
					|| !ChestPublicationRules.Same(expected, onDisk.Encode()))
					return false;
				_closedDirty = false;
				return true;
			}, bytes => Own.Items(zdo, bytes), () => StoredItems(zdo), () =>
			{
				// These stamps are the fence later read by HandedBack, NativeWaiting and the
				// verification callback below.
				Own.Set(zdo, AppliedHash, transfer.Close.Ledger);
				Own.Set(zdo, EpochHash, transfer.Epoch);
				Own.Set(zdo, SequencedHash, false);
				Own.Set(zdo, FenceHash, 2);
				Own.Set(zdo, NativeHash, transfer.Token);
				Own.Set(zdo, NativeRevisionHash, (int)transfer.OwnerRevision);
			},
			() => !zdo.GetBool(SequencedHash, false) && zdo.GetLong(EpochHash, 0L) == transfer.Epoch
				&& zdo.GetInt(FenceHash, 0) == 2 && zdo.GetLong(NativeHash, 0L) == transfer.Token
				&& zdo.GetInt(NativeRevisionHash, 0) == transfer.OwnerRevision
				&& ChestPublicationRules.Same(zdo.GetByteArray(AppliedHash, null), transfer.Close.Ledger));
			if (transfer.Close.Confirmed)
			{
				transfer.CloseAttempts = 0;
				Sequencing.Remove(zdo.m_uid);
				Checked.Remove(zdo.m_uid);
			}
			else
			{
				// An unconfirmed close keeps the prior contents as evidence and marks the chest
				// uncertain.
				KeepEvidence(zdo, transfer.Close.Before);
				HoldUncertain(zdo);
				MwLog.WarnOnce("chest-native-close:" + transfer.Id,
					"chest native handback held: publication or closing book not confirmed");
			}
		}
		static ZPackage NativeHeader(NativeTransfer transfer)
		{
			// Fields are written in the order id, identity, token, epoch, and readers must use the
			// same order.
			ZPackage pkg = new ZPackage();
			pkg.Write(transfer.Id);
			pkg.Write(transfer.Identity);
			pkg.Write(transfer.Token);
			pkg.Write(transfer.Epoch);
			return pkg;
		}

    }
}
