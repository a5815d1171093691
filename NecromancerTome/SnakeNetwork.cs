/*
 * Carries a client-server protocol for a scouting spirit inside NetPackageAddRemoveBuff packets.
 * It uses four reserved buff names and puts a ticket, a position and a yaw into the packet's
 * instigator id, instigator position and duration fields. The client calls Request, then SendPose
 * repeatedly, then Leave, while Tick waits for Ready and enforces limits. The server answers in
 * Prefix, keeps one Session per owner and expires sessions in Tick. The sessions and ChunkViews
 * maps are read by three further patches, which widen the owner's chunk loading, entity tracking
 * and movement updates to cover the spirit's position.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    [HarmonyPatch(typeof(NetPackageAddRemoveBuff), "ProcessPackage")]
    static class SnakeNetwork
    {
        /// <summary>
        /// Reserved buff names that mark mod traffic; packets with any other name go to the vanilla
        /// handler unchanged.
        /// </summary>
        const string Enter = "necroSnakeNetEnter", Ready = "necroSnakeNetReady", Pose = "necroSnakeNetPose", End = "necroSnakeNetEnd";
        /// <summary>
        /// Timeout bounds both the client's wait for snake mode and the server's allowed gap
        /// between poses; PosePeriod limits poses to at most ten per second.
        /// </summary>
        const float Timeout = 15f, PosePeriod = 0.1f;
        /// <summary>
        /// Positions travel as integers in 1/64-unit steps, e.g. x = 10.3 is sent as 659 and
        /// arrives as 10.296875.
        /// </summary>
        const int Scale = 64;
        static int serial;
        /// <summary>
        /// Ticket of the client's pending or active request; 0 means none, which is why Request
        /// never issues 0.
        /// </summary>
        static int ticket;
        static EntityPlayerLocal guest;
        static Vector3 requestPosition;
        static float deadline;
        static float nextPose;
        /// <summary>
        /// Spirit entity id from the server's Ready reply; -1 until it arrives.
        /// </summary>
        static int spiritId = -1;
        internal static bool Guest { get { return ticket != 0; } }
        /// <summary>
        /// Server sessions keyed by owner entity id, at most one per owner.
        /// </summary>
        static readonly Dictionary<int, Session> sessions = new Dictionary<int, Session>();
        /// <summary>
        /// Maps an owner's chunk-observer bucket list to its session, because the chunk-loading
        /// patch only has the list in hand.
        /// </summary>
        internal static readonly Dictionary<BucketHashSetList, Session> ChunkViews = new Dictionary<BucketHashSetList, Session>();
        /// <summary>
        /// Owner ids collected during Tick's scan and closed afterwards, since Close removes from
        /// sessions and a dictionary cannot change while it is being enumerated.
        /// </summary>
        static readonly List<int> expired = new List<int>();
        internal sealed class Session
        {
            internal EntityPlayer Owner;
            internal EntityAlive Spirit;
            internal int Ticket;
            internal float LastPacket;
            // Small horizontal bursts permit remote physics and network corrections.
            internal float HorizontalCredit;
            /// <summary>
            /// Vertical allowance refills much faster than horizontal, so climbs and drops pass
            /// while horizontal speed stays limited; both are spent in Move.
            /// </summary>
            internal float VerticalCredit;
            /// <summary>
            /// Last position accepted by Move; the chunk, tracking and movement patches centre on
            /// this value.
            /// </summary>
            internal Vector3 Position;
            /// <summary>
            /// The owner's chunksAround list, kept so Close can remove the ChunkViews entry under
            /// the same key.
            /// </summary>
            internal BucketHashSetList View;
        }
        internal static bool TrySession(int ownerId, out Session session) { return sessions.TryGetValue(ownerId, out session); }

        /// <summary>
        /// Setup puts owner into the entity id, name into the buff name, yaw into the duration,
        /// ticketId into the instigator id and data into the instigator position; Prefix reads them
        /// back from those fields.
        /// </summary>
        static NetPackage Packet(string name, int owner, int ticketId, Vector3i data = default(Vector3i), float yaw = 0f)
        { return NetPackageManager.GetPackage<NetPackageAddRemoveBuff>().Setup(owner, name, yaw, true, ticketId, data); }
        /// <summary>
        /// Sends to the owner's client only; a spirit id travels in the x of the instigator
        /// position, where the client's Prefix reads it on Ready.
        /// </summary>
        static void Reply(int owner, int ticketId, string name, int snakeId = -1)
        {
            SingletonMonoBehaviour<ConnectionManager>.Instance.SendPackage(
                Packet(name, owner, ticketId, new Vector3i(snakeId, 0, 0)), false, owner);
        }

        // Client side. Eligibility is deliberately rechecked server-side.
        internal static void Request(EntityPlayerLocal player)
        {
            if (Guest) return;
            // The pre-increment wraps to a negative value after int.MaxValue; restarting at 1
            // keeps every ticket non-zero.
            if (++serial <= 0) serial = 1;
            ticket = serial;
            guest = player;
            requestPosition = player.position;
            // Tick abandons the request if snake mode has not started by this time.
            deadline = Time.unscaledTime + Timeout;
            SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(Packet(Enter, player.entityId, ticket));
        }

        internal static void SendPose(Vector3 pos, float yaw)
        {
            float now = Time.unscaledTime;
            // Calls inside the period are dropped, not queued.
            if (now < nextPose) return;
            nextPose = now + PosePeriod;
            Vector3i cell = new Vector3i(Mathf.RoundToInt(pos.x * Scale), Mathf.RoundToInt(pos.y * Scale), Mathf.RoundToInt(pos.z * Scale));
            SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(
                Packet(Pose, guest.entityId, ticket, cell, yaw));
        }

        internal static void Leave()
        {
            // End is sent only while a ticket is held; the client state is cleared either way.
            if (Guest && guest != null)
                SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(
                    Packet(End, guest.entityId, ticket));
            ClearClient();
        }
        /// <summary>
        /// Returns the client to the no-request state without touching server sessions.
        /// </summary>
        static void ClearClient() { ticket = 0; guest = null; spiritId = -1; nextPose = 0f; }
        internal static void Reset() { ClearClient(); sessions.Clear(); ChunkViews.Clear(); expired.Clear(); }

        /// <summary>
        /// The client checks this before and while waiting, and the server checks it again in Open.
        /// </summary>
        static bool CanEnter(EntityPlayer player)
        {
            return player != null && !player.IsDead() && player.AttachedToEntity == null &&
                SnakeMode.IsKnife(player.inventory?.holdingItem) && SnakeMode.IsNight() &&
                !SnakeMode.IsBloodTide() && MpGate.Enabled;
        }

        // The engine handler does not consider this a ModNet packet. Prefix
        // only Necromancer traffic and leave every vanilla buff untouched.
        static bool Prefix(NetPackageAddRemoveBuff __instance, World _world, string ___buffName,
            int ___entityId, int ___instigatorId, Vector3i ___instigatorPos, float ___duration)
        {
            // Returning true lets vanilla apply ordinary buffs; every mod packet returns false, so
            // it is never applied as a buff.
            if (___buffName != Enter && ___buffName != Ready && ___buffName != Pose && ___buffName != End) return true;
            // Request never issues a ticket of zero or below, so such packets are dropped.
            if (_world == null || ___instigatorId <= 0) return false;
            if (_world.IsRemote())
            {
                // The client uses only packets with no Sender that name its guest and carry its
                // current ticket, so replies to an abandoned request are ignored.
                if (__instance.Sender != null || guest == null || guest.entityId != ___entityId || ticket != ___instigatorId)
                    return false;
                // Ready only records the spirit id; Tick later finds the entity and starts snake
                // mode.
                if (___buffName == Ready) spiritId = ___instigatorPos.x;
                // End either ends active scouting or, if scouting never began, shows the failure
                // tooltip.
                if (___buffName == End)
                {
                    if (SnakeMode.Active) SnakeMode.Exit(guest);
                    else GameManager.ShowTooltip(guest, Localization.Get("necroSnakeNetFailed"), false, false, 0f);
                    ClearClient();
                }
                return false;
            }
            // The sending player must be the owner named in the packet, so one client cannot act
            // for another.
            if (__instance.Sender == null || __instance.Sender.entityId != ___entityId) return false;
            Session session;
            sessions.TryGetValue(___entityId, out session);
            if (___buffName == Enter)
            {
                // A repeated Enter with the session's own ticket gets Ready again without spawning
                // a second spirit. An Enter with a different ticket while a session exists, or one
                // that Open rejects, gets End.
                if (session != null && session.Ticket == ___instigatorId)
                    Reply(___entityId, session.Ticket, Ready, session.Spirit.entityId);
                else if (session != null || !Open(_world, ___entityId, ___instigatorId))
                    Reply(___entityId, ___instigatorId, End);
            }
            else if (session != null && session.Ticket == ___instigatorId)
            {
                // End from the owner closes without a reply; a Pose that Move rejects closes and
                // sends End. Ready from a client is ignored.
                if (___buffName == End) Close(_world, ___entityId, false);
                else if (___buffName == Pose && !Move(_world, session, ___instigatorPos, ___duration))
                    Close(_world, ___entityId, true);
            }
            return false;
        }

        /// <summary>
        /// Returns false with nothing registered when the owner is missing, ineligible or has no
        /// chunk observer, or when the spawn fails.
        /// </summary>
        static bool Open(World world, int ownerId, int ticketId)
        {
            EntityPlayer owner = world.GetEntity(ownerId) as EntityPlayer;
            if (!CanEnter(owner) || owner.ChunkObserver == null) return false;
            Vector3 direction;
            EntityAlive spirit = SnakeMode.Spawn(world, owner, out direction);
            if (spirit == null) return false;
            spirit.IsFlyMode.Value = true;
            spirit.IsNoCollisionMode.Value = true;
            // Both credits start at 5, so the first pose may be 5 units from the spawn point plus
            // whatever refills before it arrives.
            sessions.Add(ownerId, new Session { Owner = owner, Spirit = spirit, Ticket = ticketId,
                Position = spirit.position, View = owner.ChunkObserver.chunksAround, LastPacket = Time.unscaledTime,
                HorizontalCredit = 5f, VerticalCredit = 5f });
            // The same Session object sits in both maps, so Move's position updates are seen
            // through ChunkViews as well.
            ChunkViews.Add(owner.ChunkObserver.chunksAround, sessions[ownerId]);
            // Force vanilla to recalculate from the fresh spirit view.
            owner.ChunkObserver.curChunkPos.y = -1;
            Reply(ownerId, ticketId, Ready, spirit.entityId);
            return true;
        }

        /// <summary>
        /// A false result makes Prefix close the session with notice. Credits work as buckets: each
        /// second refills 14.5 horizontal units up to 20 and 100 vertical units up to 100, and each
        /// pose spends its distance. E.g. a credit of 5 and a pose 0.1 s later gives min(20, 6.45)
        /// = 6.45, and a 1.2-unit horizontal step leaves 5.25.
        /// </summary>
        static bool Move(World world, Session s, Vector3i data, float yaw)
        {
            if (s.Spirit == null || s.Owner == null || s.Owner.ChunkObserver == null || s.Owner.IsDead() ||
                float.IsNaN(yaw) || float.IsInfinity(yaw)) return false;
            Vector3 pos = new Vector3(data.x, data.y, data.z) / Scale;
            float now = Time.unscaledTime;
            // Clamping stops a long silence from refilling more than one second's worth and stops
            // a negative gap from draining credit.
            float elapsed = Mathf.Clamp(now - s.LastPacket, 0f, 1f);
            Vector3 delta = pos - s.Position;
            float horizontalCredit = Mathf.Min(20f, s.HorizontalCredit + elapsed * 14.5f) -
                new Vector2(delta.x, delta.z).magnitude;
            float verticalCredit = Mathf.Min(100f, s.VerticalCredit + elapsed * 100f) - Mathf.Abs(delta.y);
            // A pose that overspends, leaves the world bounds or falls in an unloaded chunk is
            // rejected before any session state changes.
            if (horizontalCredit < 0f || verticalCredit < 0f || !world.IsPositionInBounds(pos) ||
                world.GetChunkFromWorldPos(World.worldToBlockPos(pos)) == null) return false;
            s.HorizontalCredit = horizontalCredit;
            s.VerticalCredit = verticalCredit;
            s.LastPacket = now;
            // Crossing a chunk border makes the owner's observer recalculate its view.
            if (Chunk(s.Position.x) != Chunk(pos.x) || Chunk(s.Position.z) != Chunk(pos.z))
                s.Owner.ChunkObserver.curChunkPos.y = -1;
            s.Position = pos;
            s.Spirit.SetPosition(pos, true);
            // Repeat wraps the yaw into 0 to 360, e.g. -30 becomes 330.
            s.Spirit.SetRotation(new Vector3(0f, Mathf.Repeat(yaw, 360f), 0f));
            s.Spirit.motion = Vector3.zero;
            s.Spirit.moveDirection = Vector3.zero;
            return true;
        }
        /// <summary>
        /// Flooring first puts negative coordinates in the right chunk, e.g. -0.5 floors to -1,
        /// where truncation would give 0.
        /// </summary>
        internal static int Chunk(float x) { return World.toChunkXZ(Mathf.FloorToInt(x)); }

        /// <summary>
        /// The owner must have a session, because the indexer throws otherwise. The spirit is
        /// removed only if the world still holds that same entity. End goes out only when notify is
        /// set and the owner is still in the world.
        /// </summary>
        static void Close(World world, int ownerId, bool notify)
        {
            Session s = sessions[ownerId];
            sessions.Remove(ownerId);
            ChunkViews.Remove(s.View);
            // Recalculating after the ChunkViews entry is gone drops the spirit's chunks from the
            // owner's view.
            if (s.Owner != null && s.Owner.ChunkObserver != null) s.Owner.ChunkObserver.curChunkPos.y = -1;
            SnakeMode.Forget(s.Spirit);
            if (s.Spirit != null && world.GetEntity(s.Spirit.entityId) == s.Spirit)
                world.RemoveEntity(s.Spirit.entityId, EnumRemoveEntityReason.Unloaded);
            if (notify && s.Owner != null && world.GetEntity(ownerId) == s.Owner)
                Reply(ownerId, s.Ticket, End);
        }

        /// <summary>
        /// On a client, supervises the pending request and starts local scouting once the spirit
        /// exists. On the server, closes sessions whose owner, spirit or conditions are gone or
        /// whose poses have stopped for Timeout seconds.
        /// </summary>
        internal static void Tick(World world, EntityPlayerLocal player)
        {
            if (world.IsRemote())
            {
                if (!Guest) return;
                // Once scouting, only a disabled gate or a changed local player ends it here.
                if (SnakeMode.Active)
                {
                    if (!MpGate.Enabled || player != guest) SnakeMode.Exit(player);
                    return;
                }
                // Before snake mode starts, the request is abandoned if eligibility lapses,
                // another mode is active, the player moves more than 3 units from where it asked,
                // or the deadline passes.
                if (player == null || player != guest || !CanEnter(player) || MindPalace.Active || Possession.Active ||
                    (player.position - requestPosition).sqrMagnitude > 9f || Time.unscaledTime >= deadline)
                {
                    Leave();
                    if (player != null && !player.IsDead())
                        GameManager.ShowTooltip(player, Localization.Get("necroSnakeNetFailed"), false, false, 0f);
                    return;
                }
                // The spirit entity may reach the client after Ready, so this lookup repeats on
                // later ticks while snake mode is not active.
                if (spiritId >= 0)
                {
                    EntityAlive spirit = world.GetEntity(spiritId) as EntityAlive;
                    // The class check keeps a wrong id from starting scouting on some other
                    // entity.
                    if (spirit != null && spirit.entityClass == EntityClass.FromString("necroSnakeSpirit") &&
                        SnakeMode.BeginLocal(player, spirit))
                        GameManager.ShowTooltip(player, Localization.Get("necroSnakeNetScout"), false, false, 0f);
                }
                return;
            }
            if (sessions.Count == 0) return;
            // Sessions that stay valid keep their spirit at full health.
            foreach (KeyValuePair<int, Session> entry in sessions)
            {
                Session s = entry.Value;
                if (!MpGate.Enabled || s.Owner == null || world.GetEntity(entry.Key) != s.Owner || s.Owner.IsDead() ||
                    s.Owner.ChunkObserver == null || s.Spirit == null || s.Spirit.IsDead() ||
                    world.GetEntity(s.Spirit.entityId) != s.Spirit || !SnakeMode.IsNight() || SnakeMode.IsBloodTide() ||
                    Time.unscaledTime - s.LastPacket > Timeout)
                    expired.Add(entry.Key);
                else
                    s.Spirit.Health = s.Spirit.GetMaxHealth();
            }
            // Expired owners are sent End so their clients leave snake mode.
            foreach (int ownerId in expired) Close(world, ownerId, true);
            expired.Clear();
        }
    }

    // Chunks around the spirit are added to its owner's chunk view.
    [HarmonyPatch(typeof(ChunkManager), "DetermineChunksToLoad")]
    static class SnakeChunkView
    {
        /// <summary>
        /// Before each RecalcHashSetList call made on a just-loaded chunksAround, this inserts code
        /// that duplicates the list and passes it, with the manager's ring table, to
        /// AddSpiritChunks. That call consumes the duplicate, leaving the stack as the original
        /// call expects. It throws when nothing matched, so a changed game method fails when
        /// patched.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            FieldInfo around = AccessTools.Field(typeof(ChunkManager.ChunkObserver), "chunksAround");
            FieldInfo rings = AccessTools.Field(typeof(ChunkManager), "rectanglesAroundPlayers");
            MethodInfo recalc = AccessTools.Method(typeof(BucketHashSetList), "RecalcHashSetList");
            bool storedAround = false;
            bool patched = false;
            foreach (CodeInstruction i in code)
            {
                if (storedAround && i.Calls(recalc))
                {
                    yield return new CodeInstruction(OpCodes.Dup);
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, rings);
                    yield return CodeInstruction.Call(typeof(SnakeChunkView), "AddSpiritChunks");
                    patched = true;
                }
                yield return i;
                // Only the instruction directly before the call counts as the chunksAround load.
                storedAround = i.LoadsField(around);
            }
            if (!patched) throw new System.InvalidOperationException("Snake chunk view: missing observer recalculation");
        }

        /// <summary>
        /// Adds the chunks around the spirit into the same ring buckets the owner's own chunks use;
        /// lists without a session are left untouched.
        /// </summary>
        internal static void AddSpiritChunks(BucketHashSetList around, List<Vector2i>[] rings)
        {
            SnakeNetwork.Session session;
            if (!SnakeNetwork.ChunkViews.TryGetValue(around, out session)) return;
            int x = SnakeNetwork.Chunk(session.Position.x), z = SnakeNetwork.Chunk(session.Position.z);
            // Covers viewDim + 2 rings; each rings entry holds offsets relative to the centre
            // chunk.
            int radius = session.Owner.ChunkObserver.viewDim + 2;
            for (int ring = 0; ring < radius; ring++)
                foreach (Vector2i rel in rings[ring])
                    around.Add(ring, WorldChunkCache.MakeChunkKey(x + rel.x, z + rel.y));
        }
    }

    // Entity tracking distance uses whichever of the player and the spirit
    // is nearer to the tracked entity.
    [HarmonyPatch(typeof(NetEntityDistributionEntry), "updatePlayerEntity")]
    static class SnakeEntityView
    {
        /// <summary>
        /// Each read of Entity.position that directly follows ldarg.1 becomes ViewPosition(arg1,
        /// this), so the distance test uses the nearer of player and spirit. A field-address load
        /// is rebuilt by storing the result in a temporary local and loading that local's address.
        /// It throws if nothing was replaced.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, ILGenerator generator)
        {
            FieldInfo position = AccessTools.Field(typeof(Entity), "position");
            MethodInfo view = AccessTools.Method(typeof(SnakeEntityView), "ViewPosition");
            var temp = generator.DeclareLocal(typeof(Vector3));
            int replaced = 0;
            bool afterDistanceCall = false;
            foreach (CodeInstruction i in code)
            {
                if (afterDistanceCall && Equals(i.operand, position) &&
                    (i.opcode == OpCodes.Ldfld || i.opcode == OpCodes.Ldflda))
                {
                    // Labels move to the first inserted instruction, so branches that targeted the
                    // old load still run the replacement.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(i);
                    yield return new CodeInstruction(OpCodes.Call, view);
                    if (i.opcode == OpCodes.Ldflda)
                    {
                        yield return new CodeInstruction(OpCodes.Stloc, temp);
                        yield return new CodeInstruction(OpCodes.Ldloca, temp);
                    }
                    replaced++;
                }
                else
                {
                    yield return i;
                }
                afterDistanceCall = i.IsLdarg(1);
            }
            if (replaced == 0) throw new System.InvalidOperationException("Snake entity view: missing player distance");
        }

        /// <summary>
        /// Compares only horizontal squared distances and picks the spirit only when it is strictly
        /// nearer. E.g. with the tracked entity at the origin, the owner at (100, 0, 0) and the
        /// spirit at (10, 50, 0), 100 &lt; 10000, so the spirit is used despite its height.
        /// </summary>
        static Vector3 ViewPosition(EntityPlayer owner, NetEntityDistributionEntry entry)
        {
            SnakeNetwork.Session session;
            if (!SnakeNetwork.TrySession(owner.entityId, out session)) return owner.position;
            Entity tracked = entry.trackedEntity;
            Vector3 toOwner = owner.position - tracked.position;
            Vector3 toSpirit = session.Position - tracked.position;
            return toSpirit.x * toSpirit.x + toSpirit.z * toSpirit.z <
                toOwner.x * toOwner.x + toOwner.z * toOwner.z ? session.Position : owner.position;
        }
    }

    // Movement packets sent to a spirit's owner skip the range limit when
    // the range centre lies within range of the spirit.
    [HarmonyPatch(typeof(ConnectionManager), "SendPackage", new System.Type[] {
        typeof(NetPackage), typeof(bool), typeof(int), typeof(int), typeof(int), typeof(Vector3?), typeof(int), typeof(bool)})]
    static class SnakeMovementView
    {
        static void Prefix(NetPackage _package, int _attachedToEntityId, ref int _entitiesInRangeOfEntity, int _range)
        {
            // Sends without a range centre, without an attached id, or of other package types are
            // left as they are; the attached id is looked up as a session owner.
            if (_entitiesInRangeOfEntity < 0 || _attachedToEntityId < 0 ||
                !(_package is NetPackageEntityRelPosAndRot || _package is NetPackageEntityRotation ||
                    _package is NetPackageEntityTeleport || _package is NetPackageEntityPosAndRot)) return;
            SnakeNetwork.Session session;
            if (!SnakeNetwork.TrySession(_attachedToEntityId, out session)) return;
            Entity region = session.Owner.world.GetEntity(_entitiesInRangeOfEntity);
            // The test is three-dimensional against the squared range, e.g. a range of 100 accepts
            // centres within 100 units of the spirit by comparing against 10000.
            if (region != null && (region.position - session.Position).sqrMagnitude <= (float)_range * _range)
                _entitiesInRangeOfEntity = -1;
        }
    }
}
