/*
 * Makes both turret types ignore necro entities, replaces the death drop of victim-buffed AI on
 * the server, and adds two console commands that tune carrying and the vulture neck. VultureNeck
 * tracks one vulture at a time. While the vulture flies, it records the neck bones' local
 * rotations. While it sits, it blends the live bones toward that recorded pose. Apply must run
 * every frame, because its timers advance by Time.deltaTime, and switching to another vulture
 * resets all state.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Scripting;

namespace NecromancerTome
{
    [HarmonyPatch(typeof(AutoTurretFireController), "shouldIgnoreTarget")]
    public static class Patch_AutoTurretFireController_shouldIgnoreTarget_Pets
    {
        /// <summary>
        /// Only turns a false result into true for necro entities; a target already ignored stays
        /// ignored.
        /// </summary>
        public static void Postfix(Entity _target, ref bool __result)
        {
            if (__result)
                return;
            if (_target is EntityAlive alive && SnakeControl.IsNecroEntity(alive))
                __result = true;
        }
    }

    [HarmonyPatch(typeof(MiniTurretFireController), "shouldIgnoreTarget")]
    public static class Patch_MiniTurretFireController_shouldIgnoreTarget_Pets
    {
        /// <summary>
        /// Same rule as the auto turret patch, applied to mini turrets.
        /// </summary>
        public static void Postfix(Entity _target, ref bool __result)
        {
            if (__result)
                return;
            if (_target is EntityAlive alive && SnakeControl.IsNecroEntity(alive))
                __result = true;
        }
    }

    [HarmonyPatch(typeof(EntityAlive), "dropItemOnDeath")]
    public static class Patch_EntityAlive_dropItemOnDeath_VictimBag
    {
        public const string VictimBuffName = "buffNecroVictim";

        /// <summary>
        /// Takes over only for entities that have the victim buff and AI, and only on the server;
        /// otherwise it returns true and the normal death drop runs. When it takes over it returns
        /// false, so the normal drop is skipped.
        /// </summary>
        public static bool Prefix(EntityAlive __instance)
        {
            if (__instance.Buffs == null || !__instance.Buffs.HasBuff(VictimBuffName))
                return true;
            if (!__instance.hasAI)
                return true;
            if (!SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
                return true;
            // The chance starts at the entity's own loot probability, is modified by the
            // LootDropProb effect of the killer's held item, then scaled by the world bag chance;
            // e.g. 0.2 raised to 0.3 and scaled by 0.5 gives 0.15.
            float chance = __instance.lootDropProb;
            if (__instance.entityThatKilledMe != null)
                chance = EffectManager.GetValue(PassiveEffects.LootDropProb,
                    __instance.entityThatKilledMe.inventory.holdingItemItemValue, chance,
                    __instance.entityThatKilledMe, null, default(FastTags<TagGroup.Global>),
                    true, true, true, true, true, 1, true, false);
            chance *= LootContainer.LootBagChance;
            // With loot disabled it returns before rolling or marking the corpse, so no victim
            // loot appears either.
            if (LootContainer.NoLoot)
            {
                UnityEngine.Debug.Log("[NecromancerTome] VictimPatch: " + __instance.entityId
                    + " - мешки выключены настройками мира, «Жертва» не падает");
                return false;
            }
            // A bag drops when the chance exceeds the roll: 0.15 against 0.10 drops, against 0.20
            // does not.
            float roll = __instance.rand.RandomFloat;
            UnityEngine.Debug.Log("[NecromancerTome] VictimPatch: " + __instance.entityId
                + " - бросок на обычный мешок: шанс " + chance.ToCultureInvariantString("0.000")
                + " против " + roll.ToCultureInvariantString("0.000")
                + " -> " + (chance > roll ? "ВЫПАЛ" : "не выпал"));
            if (chance > roll)
            {
                // The computed chance is written into lootDropProb before DropBagServer runs.
                __instance.lootDropProb = chance;
                __instance.DropBagServer();
                UnityEngine.Debug.Log("[NecromancerTome] VictimPatch: " + __instance.entityId
                    + " - обычный мешок выпал по ролу; «Жертва» ждёт в трупе");
            }
            // The corpse is marked whether or not the regular bag dropped.
            CorpseLoot.MarkCorpse(__instance);
            return false;
        }
    }

    public class ConsoleCmdNecroCarry : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new string[] { "necrocarry" };
        }

        public override string getDescription()
        {
            return "NecromancerTome: ноша стервятника - gap <м, минус - выше>|run on|off|show";
        }

        void Out(string _s)
        {
            SingletonMonoBehaviour<SdtdConsole>.Instance.Output(_s);
            UnityEngine.Debug.Log("[NecromancerTome] necrocarry: " + _s);
        }

        /// <summary>
        /// With no arguments it only shows state. gap takes metres clamped to -0.6..0.3 and accepts
        /// a decimal comma, so "1,5" becomes 1.5 and then 0.3. run on/off sets CarryNoRun. Bad or
        /// missing values and unknown subcommands change nothing, and the current state is printed
        /// in every case.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            string cmd = _params.Count > 0 ? _params[0] : "show";
            switch (cmd)
            {
                case "gap":
                    if (_params.Count > 1 && float.TryParse(_params[1].Replace(',', '.'),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out float gap))
                        Possession.CarryGap = Mathf.Clamp(gap, -0.6f, 0.3f);
                    break;
                case "run":
                    if (_params.Count > 1 && (_params[1] == "on" || _params[1] == "off"))
                        Possession.CarryNoRun = _params[1] == "on";
                    break;
            }
            Out("gap " + Possession.CarryGap.ToString("0.###", CultureInfo.InvariantCulture)
                + ", без разгона с ношей - " + (Possession.CarryNoRun ? "да" : "нет"));
        }
    }

    // Доворот шеи сидящего стервятника к позе, снятой в полёте.
    public static class VultureNeck
    {
        /// <summary>
        /// Seconds for the weight to travel between 0 and 1.
        /// </summary>
        public const float BlendTime = 0.3f;
        /// <summary>
        /// Seconds of continuous flight before poses are recorded; a shorter flight records
        /// nothing.
        /// </summary>
        public const float FlightSettle = 0.5f;
        /// <summary>
        /// Number of ancestors taken above the head when no ancestor's name contains "neck".
        /// </summary>
        public const int FallbackChain = 3;

        /// <summary>
        /// Blend strength at full weight; 0.5 moves the bones halfway to the flight pose.
        /// </summary>
        public static float Mix = 0.5f;
        public static bool Enabled = true;

        /// <summary>
        /// _flight matches _chain index for index, and _hasFlight says whether it holds a recorded
        /// pose.
        /// </summary>
        static EntityAlive _current;
        static Transform[] _chain;
        static Quaternion[] _flight;
        static bool _hasFlight;
        static float _flyTime;
        static float _weight;

        public static void Reset()
        {
            _current = null;
            _chain = null;
            _flight = null;
            _hasFlight = false;
            _flyTime = 0f;
            _weight = 0f;
        }

        /// <summary>
        /// _chain is rebuilt lazily and dropped when any bone is destroyed, so the next call
        /// searches for the bones again.
        /// </summary>
        public static void Apply(EntityAlive _vulture, bool _sitting, bool _awake)
        {
            if (_vulture != _current)
            {
                Reset();
                _current = _vulture;
            }
            if (_chain == null && !FindChain())
                return;
            if (!_sitting)
            {
                _flyTime += Time.deltaTime;
                if (_flyTime >= FlightSettle)
                {
                    // The first capture copies the pose outright; later ones ease toward it by
                    // Time.deltaTime*4 per frame, e.g. 0.08 at 50 fps.
                    float follow = _hasFlight ? Mathf.Min(1f, Time.deltaTime * 4f) : 1f;
                    for (int i = 0; i < _chain.Length; i++)
                    {
                        if (_chain[i] == null)
                        {
                            _chain = null;
                            return;
                        }
                        _flight[i] = Quaternion.Slerp(_flight[i], _chain[i].localRotation, follow);
                    }
                    _hasFlight = true;
                }
            }
            else
            {
                // Landing restarts the settle timer, so each new flight waits another 0.5 s before
                // it records.
                _flyTime = 0f;
            }
            // The weight rises to 1 only when the blend is enabled, the vulture is sitting and
            // awake, and a flight pose exists; otherwise it falls to 0, in both directions over
            // BlendTime.
            float target = Enabled && _sitting && _awake && _hasFlight ? 1f : 0f;
            _weight = Mathf.MoveTowards(_weight, target, Time.deltaTime / BlendTime);
            // In flight nothing is written, even while the weight is still fading.
            if (_weight <= 0f || !_sitting)
                return;
            // SmoothStep eases both ends; with Mix 0.5 and weight 0.5 the bones move a quarter of
            // the way to the flight pose.
            float mix = Mix * Mathf.SmoothStep(0f, 1f, _weight);
            for (int i = 0; i < _chain.Length; i++)
            {
                if (_chain[i] == null)
                {
                    _chain = null;
                    return;
                }
                _chain[i].localRotation = Quaternion.Slerp(_chain[i].localRotation, _flight[i], mix);
            }
        }

        /// <summary>
        /// Builds the chain from the head upward. In the fallback, the count starts at 1 and the
        /// loop adds while it is at most 3, giving the head plus three ancestors. A new chain of a
        /// different length discards the recorded pose.
        /// </summary>
        static bool FindChain()
        {
            Transform head = _current?.emodel != null ? _current.emodel.GetHeadTransform() : null;
            if (head == null)
                return false;
            List<Transform> chain = new List<Transform> { head };
            for (Transform t = head.parent; t != null && t.name.ToLowerInvariant().Contains("neck"); t = t.parent)
                chain.Add(t);
            if (chain.Count == 1)
            {
                for (Transform t = head.parent; t != null && chain.Count <= FallbackChain; t = t.parent)
                    chain.Add(t);
            }
            _chain = chain.ToArray();
            if (_flight == null || _flight.Length != _chain.Length)
            {
                _flight = new Quaternion[_chain.Length];
                _hasFlight = false;
            }
            string names = "";
            foreach (Transform t in _chain)
                names = names + (names.Length > 0 ? " < " : "") + t.name;
            UnityEngine.Debug.Log("[NecromancerTome] VultureNeck: кости " + names);
            return true;
        }

        /// <summary>
        /// Text for the necroneck show command, listing each bone's current angles and its recorded
        /// flight angles.
        /// </summary>
        public static string Dump()
        {
            if (_chain == null)
                return "костей нет - вселитесь в стервятника";
            string s = "mix " + F(Mix) + (Enabled ? "" : " (выкл)") + ", вес " + F(_weight)
                + ", полёт " + (_hasFlight ? "снят" : "не снят");
            for (int i = 0; i < _chain.Length; i++)
            {
                if (_chain[i] != null)
                    s = s + "\n  " + _chain[i].name + " сейчас " + HandPose.F(_chain[i].localEulerAngles)
                        + ", в полёте " + HandPose.F(_flight[i].eulerAngles);
            }
            return s;
        }

        static string F(float _f)
        {
            return _f.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    [Preserve]
    public class ConsoleCmdNecroNeck : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new string[] { "necroneck" };
        }

        public override string getDescription()
        {
            return "NecromancerTome: шея сидящего одержимого стервятника - mix <0..1>|on|off|show";
        }

        void Out(string _s)
        {
            SingletonMonoBehaviour<SdtdConsole>.Instance.Output(_s);
            UnityEngine.Debug.Log("[NecromancerTome] necroneck: " + _s);
        }

        /// <summary>
        /// on and off toggle the blend. mix sets the strength clamped to -0.5..1.5, with a decimal
        /// comma allowed; an unparsable value leaves Mix unchanged but still prints it. Anything
        /// else, including no argument, prints Dump.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            string cmd = _params.Count > 0 ? _params[0] : "show";
            switch (cmd)
            {
                case "on":
                case "off":
                    VultureNeck.Enabled = cmd == "on";
                    Out("доворот шеи " + (VultureNeck.Enabled ? "включён" : "выключен"));
                    return;
                case "mix":
                    if (_params.Count > 1 && float.TryParse(_params[1].Replace(',', '.'),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out float mix))
                        VultureNeck.Mix = Mathf.Clamp(mix, -0.5f, 1.5f);
                    Out("mix " + VultureNeck.Mix.ToString("0.##", CultureInfo.InvariantCulture));
                    return;
                default:
                    Out(VultureNeck.Dump());
                    return;
            }
        }
    }
}
