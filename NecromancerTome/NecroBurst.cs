/*
 * Makes marked zombies vanish in a dark burst when they die. EnsureRegistered clones the loaded
 * confetti particle prefab under a hidden holder that persists across scenes, recolours it to Tint
 * and stores it in ParticleEffect.loadedTs under its own id. Burst runs only on the server: it
 * spawns and broadcasts the effect, fires OnBurst, plays the sound and removes the victim. Victims
 * are marked through Pending, for example by the necroburst command, and the ClientKill postfix
 * uses up the mark when that entity dies. The GetDynamicTransform prefix registers the effect
 * whenever its id is requested.
 */
using HarmonyLib;
using UnityEngine;
using Audio;

namespace NecromancerTome
{
    // тёмный разрыв, в котором исчезает убитый зомби: копия ванильного эффекта, перекрашенная в тёмный, и звук
    public static class NecroBurst
    {
        public const string ParticleName = "necroblackburst";
        // чей эффект копируется
        public const string SourceParticleName = "confetti";
        public const string SoundName = "gore_head";

        /// <summary>
        /// Receives the victim and the spawned effect transform, which is null when registration
        /// failed.
        /// </summary>
        public static System.Action<EntityAlive, Transform> OnBurst;

        // непрозрачно-тёмный
        public static readonly Color Tint = new Color(0.04f, 0.035f, 0.045f, 1f);

        /// <summary>
        /// The id is recomputed from the name on every access.
        /// </summary>
        public static int ParticleId => ParticleEffect.ToId(ParticleName);

        static GameObject _holder;

        // копирует ванильный эффект в свой префаб и регистрирует его под своим именем
        public static bool EnsureRegistered()
        {
            int id = ParticleId;
            // Once the id is in loadedTs, later calls return true without cloning again.
            if (ParticleEffect.loadedTs.ContainsKey(id))
                return true;
            // If the source effect is not loaded yet, this returns false. Burst then skips the
            // effect but still plays the sound and removes the body.
            if (!ParticleEffect.loadedTs.TryGetValue(ParticleEffect.ToId(SourceParticleName), out Transform source) || source == null)
            {
                Debug.LogWarning("[NecromancerTome] NecroBurst: ванильный эффект '" + SourceParticleName + "' не найден");
                return false;
            }
            if (_holder == null)
            {
                _holder = new GameObject("NecroBurstPrefabs");
                // An inactive parent keeps the cloned prefab from showing in the scene, and
                // DontDestroyOnLoad keeps it across scene loads.
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }
            Transform t = Object.Instantiate(source, _holder.transform);
            // The clone is named with ParticleEffect.prefix in front, the same naming used by the
            // other entries in loadedTs.
            t.name = ParticleEffect.prefix + ParticleName;
            foreach (ParticleSystem ps in t.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // начальный цвет - тёмный
                main.startColor = new ParticleSystem.MinMaxGradient(Tint);
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                if (col.enabled)
                {
                    // исходная прозрачность сохранена, RGB - в тёмный
                    Gradient g = new Gradient();
                    // When the existing colour has no gradient, alpha is fully opaque from start
                    // to end. Only the RGB keys are replaced, with Tint at both ends.
                    GradientAlphaKey[] alphaKeys = col.color.gradient != null ? col.color.gradient.alphaKeys : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
                    g.SetKeys(new[] { new GradientColorKey(Tint, 0f), new GradientColorKey(Tint, 1f) }, alphaKeys);
                    col.color = new ParticleSystem.MinMaxGradient(g);
                }
                // The renderer is only logged here; its material is not changed.
                ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                if (psr != null && psr.sharedMaterial != null)
                    Debug.Log("[NecromancerTome] NecroBurst: система '" + ps.name + "', шейдер '" + psr.sharedMaterial.shader.name + "', материал '" + psr.sharedMaterial.name + "'");
            }
            ParticleEffect.loadedTs[id] = t;
            Debug.Log("[NecromancerTome] NecroBurst: зарегистрирован эффект 'necroblackburst'");
            return true;
        }

        // разрыв в месте смерти: эффект всем клиентам, звук, удаление тела
        public static void Burst(EntityAlive _victim, Entity _soundSource)
        {
            // Clients return at once and see the effect through the package the server sends.
            if (!SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
                return;
            World world = GameManager.Instance.World;
            // The position is taken before the entity is removed, so the effect and the sound both
            // use the spot where it died.
            Vector3 pos = _victim.position;
            Transform spawned = null;
            if (EnsureRegistered())
            {
                float lightBrightness = world.GetLightBrightness(_victim.GetBlockPosition());
                var pe = new ParticleEffect(ParticleName, pos, lightBrightness, Color.white, null, null, false);
                spawned = ParticleEffect.SpawnParticleEffect(pe, _victim.entityId, false, true);
                SingletonMonoBehaviour<ConnectionManager>.Instance.SendPackage(
                    NetPackageManager.GetPackage<NetPackageParticleEffect>().Setup(pe, _victim.entityId, false, true),
                    false, -1, _victim.entityId, -1, null, 192, false);
            }
            OnBurst?.Invoke(_victim, spawned);
            Manager.BroadcastPlay(_soundSource, pos, SoundName);
            // The removal comes last, after the effect, the OnBurst callback and the sound have
            // used the victim.
            world.RemoveEntity(_victim.entityId, EnumRemoveEntityReason.Killed);
        }

        // зомби, которые при смерти должны исчезнуть в разрыве
        public static readonly System.Collections.Generic.HashSet<int> Pending = new System.Collections.Generic.HashSet<int>();
    }

    // регистрирует эффект, когда его запрашивают
    [HarmonyPatch(typeof(ParticleEffect), "GetDynamicTransform")]
    public static class Patch_ParticleEffect_GetDynamicTransform_NecroBurst
    {
        /// <summary>
        /// Any request for another particle id passes through untouched.
        /// </summary>
        public static void Prefix(int _particleId)
        {
            if (_particleId == NecroBurst.ParticleId)
                NecroBurst.EnsureRegistered();
        }
    }

    // умер зомби, помеченный для разрыва - тёмный разрыв
    [HarmonyPatch(typeof(EntityAlive), nameof(EntityAlive.ClientKill))]
    public static class Patch_EntityAlive_ClientKill_NecroBurst
    {
        public static void Postfix(EntityAlive __instance)
        {
            // The mark is removed on the first ClientKill for that entity, whether or not it is
            // dead. The burst only follows when IsDead is true.
            if (!NecroBurst.Pending.Remove(__instance.entityId) || !__instance.IsDead())
                return;
            // звук - от убившего, если он есть
            NecroBurst.Burst(__instance, __instance.entityThatKilledMe != null ? __instance.entityThatKilledMe : __instance);
        }
    }

    // тестовый запуск разрыва на зомби перед игроком
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroBurst : ConsoleCmdAbstract
    {
        /// <summary>
        /// Runs on the executing client and is unavailable in the main menu.
        /// </summary>
        public override bool IsExecuteOnClient => true;
        public override bool AllowedInMainMenu => false;

        public override string[] getCommands()
        {
            return new[] { "necroburst" };
        }

        public override string getDescription()
        {
            return "Necromancer's Tome: kill the zombie you look at with the black burst (effect test).";
        }

        // ближайший зомби в секторе взгляда
        public override void Execute(System.Collections.Generic.List<string> _params, CommandSenderInfo _senderInfo)
        {
            World world = GameManager.Instance.World;
            var player = world?.GetPrimaryPlayer();
            if (player == null)
                return;
            Ray ray = player.GetLookRay();
            EntityZombie victim = null;
            // The starting value of 15 degrees is the widest angle accepted. Among zombies within
            // 30 m, the one closest to the look direction wins, and on equal angles the first one
            // found is kept.
            float bestAngle = 15f;
            foreach (Entity e in world.Entities.list)
            {
                EntityZombie zombie = e as EntityZombie;
                if (zombie == null || zombie.IsDead())
                    continue;
                // The vector runs from the ray origin to the chest, with Origin.position also
                // subtracted; its length is used for the 30 m test.
                Vector3 to = zombie.getChestPosition() - ray.origin - Origin.position;
                if (to.magnitude > 30f)
                    continue;
                float angle = Vector3.Angle(ray.direction, to);
                if (angle < bestAngle)
                {
                    bestAngle = angle;
                    victim = zombie;
                }
            }
            if (victim == null)
            {
                SdtdConsole.Instance.Output("necroburst: не вижу зомби перед собой (до 30 м)");
                return;
            }
            // The mark is added before the damage, so the ClientKill postfix finds it when this
            // hit kills the zombie.
            NecroBurst.Pending.Add(victim.entityId);
            victim.DamageEntity(new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Piercing, player.entityId), 99999, false);
            SdtdConsole.Instance.Output("necroburst: " + victim.EntityName + " (" + victim.entityId + ")");
        }
    }
}
