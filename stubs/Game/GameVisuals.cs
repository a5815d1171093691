// Part of the stand-in for the host game (entity models, avatars, effects, assets, screen effects): inert where only seen.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>An entity's model: a "Graphics/Model" child with a skeleton, a body renderer and an animator; ragdoll and view state.</summary>
public partial class EModelBase : MonoBehaviour
{
    public enum RagdollMode { Default, Dead, Stun }
    public Entity entity;
    public AvatarController avatarController;
    public Transform modelTransform, meshTransform;
    public bool IsFPV;
    public float ragdollTime, ragdollDuration;
    private bool ragdolled;

    public bool IsRagdollActive { get { return ragdolled && ragdollTime < ragdollDuration; } }
    public Transform GetModelTransform() { return modelTransform; }
    public Transform GetHeadTransform() { return modelTransform != null ? modelTransform.FindInChildren("Head") : null; }
    public void DoRagdoll(RagdollMode _mode, float _stunTime, EnumBodyPartHit _bodyPart, Vector3 _forceVec, Vector3 _forceWorldPos, bool _isRemote)
    {
        // This only starts a timer that Update counts down. The mode, body part, force and remote
        // flag are ignored and no physics ragdoll happens, whereas the game drops the body into a
        // ragdoll pushed by the force.
        ragdolled = true;
        ragdollTime = 0f;
        ragdollDuration = _stunTime;
    }

    protected void Update()
    {
        if (ragdolled && (ragdollTime += Time.deltaTime) >= ragdollDuration) ragdolled = false;
        if (entity is EntityPlayerLocal p && p.bFirstPersonView != IsFPV && avatarController is AvatarMultiBodyController mb) mb.SwitchModelAndView(p.bFirstPersonView);
    }

    /// <summary>Builds the model of an entity (players get an SDCS model and, when local, first-person arms) with the avatar controller its kind uses.</summary>
    public static EModelBase Create(Entity _entity)
    {
        GameObject go = _entity.gameObject ?? new GameObject(_entity.GetType().Name);
        EModelBase em = (EModelBase)go.AddComponent(_entity is EntityPlayer ? typeof(EModelSDCS) : typeof(EModelBase));
        em.entity = _entity;
        GameObject graphics = new GameObject("Graphics"), model = new GameObject("Model"), body = new GameObject("Body");
        graphics.transform.SetParent(go.transform, false);
        model.transform.SetParent(graphics.transform, false);
        body.transform.SetParent(model.transform, false);
        em.modelTransform = em.meshTransform = model.transform;
        SDCSUtils.BuildSkeleton(model.transform);
        body.AddComponent<SkinnedMeshRenderer>();
        Animator anim = model.AddComponent<Animator>();
        anim.runtimeAnimatorController = SDCSUtils.BodyAnimController;
        model.AddComponent<AnimationEventBridge>();
        Type at = _entity is EntityPlayerLocal ? typeof(AvatarLocalPlayerController) : _entity is EntityPlayer ? typeof(AvatarCharacterController)
            : _entity is EntityZombie ? typeof(AvatarZombieController) : typeof(AvatarMultiBodyController);
        AvatarMultiBodyController av = (AvatarMultiBodyController)go.AddComponent(at);
        av.entity = _entity as EntityAlive;
        av.model = em;
        av.anim = anim;
        em.avatarController = av;
        BodyAnimator ba = new BodyAnimator(anim);
        av.BodyAnimators.Add(ba);
        if (av is AvatarCharacterController cc) cc.CharacterBody = ba;
        if (em is EModelSDCS sd && av is AvatarLocalPlayerController lp)
        {
            SDCSUtils.TransformCatalog bones = null;
            SDCSUtils.setupRig(ref sd.baseRigFP, ref bones, SDCSUtils.baseRigFPPrefab, model.transform, SDCSUtils.FPAnimController);
            SDCSUtils.setupBase(sd.baseRigFP, bones, SDCSUtils.basePartsFP, true);
            lp.FPSArms = new BodyAnimator(sd.baseRigFP.GetComponent<Animator>());
            lp.BodyAnimators.Add(lp.FPSArms);
            av.SwitchModelAndView(((EntityPlayerLocal)_entity).bFirstPersonView);
        }
        return em;
    }
}

public partial class EModelSDCS : EModelBase
{
    public GameObject baseRigFP;
}

public class Archetype
{
    private static readonly Dictionary<string, Archetype> all = new Dictionary<string, Archetype> { { "BaseMale", new Archetype("BaseMale", true) }, { "BaseFemale", new Archetype("BaseFemale", false) } };
    public string Name;
    public bool IsMale;
    public Archetype(string _name, bool _isMale) { Name = _name; IsMale = _isMale; }
    public static Archetype GetArchetype(string _name) { return _name != null && all.TryGetValue(_name, out Archetype a) ? a : null; }
}

/// <summary>Character rigs: a skeleton of named bones with an animator, and body parts as renderers.</summary>
public partial class SDCSUtils
{
    public partial class TransformCatalog : Dictionary<string, Transform>
    {
        public TransformCatalog(Transform _root) { foreach (Transform t in _root.GetComponentsInChildren<Transform>(true)) if (!ContainsKey(t.gameObject.name)) this[t.gameObject.name] = t; }
    }
    public class AssetRefs { public GameObject rig; }

    public static Archetype tmpArchetype;
    public static AssetRefs tmpAssetsOwner;
    public static string baseRigFPPrefab = "baseRigFP";
    public static string[] basePartsFP = { "arms", "hands" };
    public static readonly RuntimeAnimatorController FPAnimController = NewController("FPAnimController");
    internal static readonly RuntimeAnimatorController BodyAnimController = NewController("BodyAnimController");
    private const string Spine = "Origin/Hips/Spine/Spine1/Spine2/";
    private static readonly string[] Bones = { Spine + "Neck/Head", Spine + "LeftShoulder/LeftArm/LeftForeArm/LeftHand", Spine + "RightShoulder/RightArm/RightForeArm/RightHand/RightWeapon", "Origin/Hips/LeftUpLeg/LeftLeg/LeftFoot", "Origin/Hips/RightUpLeg/RightLeg/RightFoot" };

    private static RuntimeAnimatorController NewController(string _name)
    {
        RuntimeAnimatorController c = new RuntimeAnimatorController(_name);
        c.AddParameter("IsAlive", AnimatorControllerParameterType.Bool, 1f);
        c.AddParameter("IsFPV", AnimatorControllerParameterType.Bool);
        c.AddParameter("WeaponHoldType", AnimatorControllerParameterType.Int);
        c.AddParameter("WeaponCarry", AnimatorControllerParameterType.Int);
        c.AddParameter("ItemActionIndex", AnimatorControllerParameterType.Int, -1f);
        c.AddParameter("ItemHasChangedTrigger", AnimatorControllerParameterType.Trigger);
        c.AddParameter("WeaponFire", AnimatorControllerParameterType.Trigger);
        c.AddTriggerState("WeaponFire", 0.6f, new AnimatorMeleeAttackState { RaycastTime = 0.3f });
        return c;
    }

    internal static void BuildSkeleton(Transform _root)
    {
        foreach (string path in Bones)
        {
            Transform t = _root;
            foreach (string n in path.Split('/'))
            {
                Transform c = t.Find(n);
                if (c == null) { c = new GameObject(n).transform; c.SetParent(t, false); }
                t = c;
            }
        }
    }

    public static void setupRig(ref GameObject _rigObj, ref TransformCatalog _boneCatalog, string _rigPrefab, Transform _parent, RuntimeAnimatorController _animController)
    {
        if (_rigObj == null)
        {
            // When no rig is given, this stub builds an empty skeleton named after _rigPrefab with
            // a bare Animator, instead of instantiating the prefab of that name as the game does.
            _rigObj = new GameObject(_rigPrefab);
            BuildSkeleton(_rigObj.transform);
            _rigObj.AddComponent<Animator>();
        }
        _rigObj.transform.SetParent(_parent, false);
        Animator a = _rigObj.GetComponent<Animator>();
        if (a != null) a.runtimeAnimatorController = _animController;
        _boneCatalog = new TransformCatalog(_rigObj.transform);
    }
    public static AssetRefs GetAssetOwnerForRig(GameObject _rig) { return new AssetRefs { rig = _rig }; }
    public static void setupBase(GameObject _rigObj, TransformCatalog _boneCatalog, string[] _baseParts, bool _isFPV)
    {
        foreach (string part in _baseParts)
        {
            string n = (tmpArchetype != null ? tmpArchetype.Name + "_" : "") + part + (_isFPV ? "FP" : "");
            if (_rigObj.transform.Find(n) != null) continue;
            GameObject go = new GameObject(n);
            go.transform.SetParent(_rigObj.transform, false);
            go.AddComponent<SkinnedMeshRenderer>();
        }
    }
    public static void UnloadViz(GameObject _rigObj) { if (_rigObj != null) UnityEngine.Object.Destroy(_rigObj); }
}

public class BodyAnimator
{
    public Animator Animator;
    public BodyAnimator(Animator _animator) { Animator = _animator; }
}

public class AnimationEventBridge : MonoBehaviour { }

/// <summary>Drives an entity's animators: parameters, attacks (playing while the attack state runs), stuns, the held item and the view.</summary>
public abstract partial class AvatarController : MonoBehaviour
{
    public static readonly int weaponHoldTypeHash = Animator.StringToHash("WeaponHoldType"), weaponCarryHash = Animator.StringToHash("WeaponCarry");
    public static readonly int isFPVHash = Animator.StringToHash("IsFPV"), attackHash = Animator.StringToHash("WeaponFire");
    public EntityAlive entity;
    public EModelBase model;
    public Animator anim;
    internal bool attackPlaying;

    public virtual void StartAnimationAttack() { _setTrigger(attackHash); }
    public virtual bool IsAnimationAttackPlaying() { return attackPlaying; }
    /// <summary>Stuns the entity: its stun type for one second plus _random.</summary>
    public void BeginStun(EnumEntityStunType _stun, EnumBodyPartHit _bodyPart, Utils.EnumHitDirection _hitDirection, bool _criticalHit, float _random)
    {
        if (entity == null) return;
        entity.SetStun(_stun);
        entity.bodyDamage.StunDuration = 1f + _random;
    }
    protected virtual void _setInt(int _propertyHash, int _value, bool _netsync = true) { anim?.SetInteger(_propertyHash, _value); }
    protected virtual void _setBool(int _propertyHash, bool _value, bool _netsync = true) { anim?.SetBool(_propertyHash, _value); }
    protected virtual void _setTrigger(int _propertyHash, bool _netsync = true) { anim?.SetTrigger(_propertyHash); }
}

public partial class AvatarMultiBodyController : AvatarController
{
    public readonly List<BodyAnimator> BodyAnimators = new List<BodyAnimator>();
    public Transform heldItemTransform;
    private int heldType = -2;
    public EntityAlive Entity { get { return entity; } }

    /// <summary>Each frame: when the held item changes, its model goes into the right hand and the hold type into the animators.</summary>
    protected void Update()
    {
        if (entity?.inventory == null) return;
        ItemValue iv = entity.inventory.holdingItemItemValue;
        int type = iv == null || iv.IsEmpty() ? -1 : iv.type;
        if (type == heldType) return;
        heldType = type;
        if (heldItemTransform != null) UnityEngine.Object.Destroy(heldItemTransform.gameObject);
        ItemClass ic = entity.inventory.holdingItem;
        _setInt(weaponHoldTypeHash, ic != null ? ic.HoldType.Value : 0, false);
        SetInRightHand(ic != null ? new GameObject(ic.Name).transform : null);
    }
    protected override void _setInt(int _propertyHash, int _value, bool _netsync = true)
    {
        foreach (BodyAnimator b in BodyAnimators) if (b.Animator != null) b.Animator.SetInteger(_propertyHash, _value);
    }
    protected override void _setBool(int _propertyHash, bool _value, bool _netsync = true)
    {
        foreach (BodyAnimator b in BodyAnimators) if (b.Animator != null) b.Animator.SetBool(_propertyHash, _value);
    }
    protected override void _setTrigger(int _propertyHash, bool _netsync = true)
    {
        foreach (BodyAnimator b in BodyAnimators) if (b.Animator != null) b.Animator.SetTrigger(_propertyHash);
    }
    public virtual void SetInRightHand(Transform _transform)
    {
        heldItemTransform = _transform;
        Transform hand = model?.modelTransform?.FindInChildren("RightWeapon");
        if (_transform == null || hand == null) return;
        _transform.SetParent(hand, false);
        int h = Mathf.Clamp(entity?.inventory?.holdingItem?.HoldType.Value ?? 0, 0, AnimationGunjointOffsetData.AnimationGunjointOffset.Length - 1);
        _transform.localPosition = AnimationGunjointOffsetData.AnimationGunjointOffset[h].position;
        _transform.localEulerAngles = AnimationGunjointOffsetData.AnimationGunjointOffset[h].rotation;
    }
    public virtual void SwitchModelAndView(bool _bFPV)
    {
        if (model != null) model.IsFPV = _bFPV;
        if (model is EModelSDCS sd && sd.baseRigFP != null) sd.baseRigFP.SetActive(_bFPV);
        _setBool(isFPVHash, _bFPV);
        if (heldItemTransform != null) SetInRightHand(heldItemTransform);
    }
}

public partial class AvatarCharacterController : AvatarMultiBodyController
{
    public BodyAnimator CharacterBody;
}

public partial class AvatarLocalPlayerController : AvatarCharacterController
{
    public BodyAnimator FPSArms;
}

public partial class AvatarZombieController : AvatarMultiBodyController
{
    public class DismemberedPart { public EnumBodyPartHit bodyPart; public Transform prefabT, detachT; }
    public readonly List<DismemberedPart> dismemberedParts = new List<DismemberedPart>();

    public override bool IsAnimationAttackPlaying() { return attackPlaying; }
    /// <summary>Cuts off a limb: a stump on the body and the detached limb lying at the body.</summary>
    public void MakeDismemberedPart(EnumBodyPartHit _bodyPart)
    {
        DismemberedPart p = new DismemberedPart { bodyPart = _bodyPart, prefabT = new GameObject("Dismembered" + _bodyPart).transform, detachT = new GameObject("Detached" + _bodyPart).transform };
        p.prefabT.SetParent(model?.modelTransform ?? transform, false);
        p.prefabT.gameObject.AddComponent<MeshRenderer>();
        p.detachT.position = p.prefabT.position;
        p.detachT.gameObject.AddComponent<MeshRenderer>();
        dismemberedParts.Add(p);
    }
    public void CleanupDismemberedLimbs()
    {
        foreach (DismemberedPart p in dismemberedParts) if (p.detachT != null) UnityEngine.Object.Destroy(p.detachT.gameObject);
        dismemberedParts.Clear();
    }
}

public static class AnimationGunjointOffsetData
{
    public struct AnimationGunjointOffsets { public Vector3 position, rotation; }
    public static readonly AnimationGunjointOffsets[] AnimationGunjointOffset = new AnimationGunjointOffsets[100];
}

public static class AnimationDelayData
{
    public struct AnimationDelays { public int Carry; }
    public static readonly AnimationDelays[] AnimationDelay = new AnimationDelays[100];
}

/// <summary>The attack state: its avatar's attack is playing from enter to exit.</summary>
public partial class AnimatorMeleeAttackState : StateMachineBehaviour
{
    public float RaycastTime;
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { SetPlaying(animator, true); }
    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { SetPlaying(animator, stateInfo.normalizedTime < 1f); }
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { SetPlaying(animator, false); }
    private static void SetPlaying(Animator _a, bool _on) { AvatarController av = _a != null ? _a.GetComponentInParent<AvatarController>() : null; if (av != null) av.attackPlaying = _on; }
}

/// <summary>The player camera: look input turns the player; in third person the camera sits behind.</summary>
public partial class vp_FPCamera : MonoBehaviour
{
    public float MouseSensitivity = 5f;
    public Vector3 Position3rdPersonOffset = new Vector3(0f, 0.3f, -2.5f);
    private Vector3? fpPosition;
    private EntityPlayerLocal Player { get { return GetComponentInParent<EntityPlayerLocal>(); } }

    protected void Update()
    {
        if (fpPosition == null) fpPosition = transform.localPosition;
        UpdateInput();
        EntityPlayerLocal p = Player;
        if (p != null && !p.bFirstPersonView) Update3rdPerson();
        else transform.localPosition = fpPosition.Value;
    }
    protected void UpdateInput()
    {
        EntityPlayerLocal p = Player;
        if (p == null || p.playerInput == null) return;
        Vector2 look = p.playerInput.Look.Vector * MouseSensitivity;
        p.rotation = new Vector3(Mathf.Clamp(p.rotation.x + look.y, -89f, 89f), p.rotation.y + look.x, 0f);
        transform.localRotation = Quaternion.Euler(-p.rotation.x, p.rotation.y, 0f);
    }
    protected void Update3rdPerson() { transform.localPosition = fpPosition.GetValueOrDefault() + transform.localRotation * Position3rdPersonOffset; }
}

/// <summary>The player's screen effects by name (those the game ships that the mod names), each with its material; intensities fade toward their target.</summary>
public partial class ScreenEffects : MonoBehaviour
{
    public partial class ScreenEffect { public string Name; public Material Material; public float Intensity, TargetIntensity, FadeTime; }
    public static readonly string[] EffectNames = { "Vibrant", "Posterize", "NightVision", "Bright", "Hot", "Blur", "Drunk" };
    public readonly List<ScreenEffect> loadedEffects = new List<ScreenEffect>();

    public ScreenEffects() { foreach (string n in EffectNames) Add(n); }
    private ScreenEffect Add(string _name)
    {
        ScreenEffect e = new ScreenEffect { Name = _name, Material = new Material(Shader.Find("ScreenEffects/" + _name)) { name = _name } };
        loadedEffects.Add(e);
        return e;
    }
    public void SetScreenEffect(string _name, float _intensity = 1f, float _fadeTime = 4f)
    {
        ScreenEffect e = loadedEffects.Find(x => x.Name == _name) ?? Add(_name);
        e.TargetIntensity = _intensity;
        e.FadeTime = _fadeTime;
        if (_fadeTime <= 0f) e.Intensity = _intensity;
    }
    protected void Update()
    {
        foreach (ScreenEffect e in loadedEffects)
            e.Intensity = e.FadeTime <= 0f ? e.TargetIntensity : Mathf.MoveTowards(e.Intensity, e.TargetIntensity, Time.deltaTime / e.FadeTime);
    }
}

/// <summary>The game's particle effects: prefabs by id in loadedTs (the game's "confetti" among them); spawning clones one at the effect's position.</summary>
public partial class ParticleEffect
{
    public const string prefix = "p_";
    public static readonly Dictionary<int, Transform> loadedTs = new Dictionary<int, Transform>();
    static ParticleEffect() { Register("confetti"); }

    public int ParticleId;
    public string debugName, soundName;
    public Vector3 pos;
    public Quaternion rot = Quaternion.identity;
    public float lightValue;
    public Color color;
    public Transform parentTransform;

    public ParticleEffect(string _name, Vector3 _pos, float _lightValue, Color _color, string _soundName, Transform _parentTransform, bool _OLDCreateColliders)
    {
        debugName = _name; ParticleId = ToId(_name); pos = _pos; lightValue = _lightValue; color = _color; soundName = _soundName; parentTransform = _parentTransform;
    }
    public static int ToId(string _name) { return Animator.StringToHash(_name); }
    private static void Register(string _name)
    {
        GameObject go = new GameObject(prefix + _name);
        go.AddComponent<ParticleSystem>();
        go.AddComponent<ParticleSystemRenderer>();
        loadedTs[ToId(_name)] = go.transform;
    }
    public static Transform GetDynamicTransform(int _particleId) { return loadedTs.TryGetValue(_particleId, out Transform t) ? t : null; }
    public static Transform SpawnParticleEffect(ParticleEffect _pe, int _entityThatCausedIt, bool _forceCreation = false, bool _worldSpawn = false)
    {
        Transform prefab = GetDynamicTransform(_pe.ParticleId);
        if (prefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(prefab.gameObject);
        go.SetActive(true);
        if (_pe.parentTransform != null) go.transform.SetParent(_pe.parentTransform, false);
        go.transform.position = _pe.pos - Origin.position;
        go.transform.rotation = _pe.rot;
        if (!string.IsNullOrEmpty(_pe.soundName)) Audio.Manager.Play(_pe.pos, _pe.soundName, _entityThatCausedIt);
        return go.transform;
    }
}

/// <summary>Attaches a copy of its particle prefab, named "Ptl_" + prefab name, under the entity's mesh (once).</summary>
public partial class MinEventActionAttachParticleEffectToEntity
{
    public GameObject goToInstantiate;
    public MinEventActionAttachParticleEffectToEntity() { }
    public MinEventActionAttachParticleEffectToEntity(string _particle) { goToInstantiate = new GameObject(_particle); goToInstantiate.AddComponent<ParticleSystem>(); }
    public void Execute(MinEventParams _params)
    {
        Transform mesh = _params?.Self != null ? _params.Self.GetComponent<EModelBase>()?.meshTransform : null;
        if (mesh == null || goToInstantiate == null || mesh.Find("Ptl_" + goToInstantiate.name) != null) return;
        UnityEngine.Object.Instantiate(goToInstantiate, mesh).name = "Ptl_" + goToInstantiate.name;
    }
}

public partial class MeshDescription
{
    public const int MESH_OPAQUE = 0;
    public static MeshDescription[] meshes;
    public TextureAtlas textureAtlas;
    /// <summary>Builds the block meshes' descriptions and atlases on first load.</summary>
    public static void ReloadTextureArrays(bool _isReload)
    {
        if (meshes == null) meshes = new[] { new MeshDescription() };
        foreach (MeshDescription md in meshes) if (md.textureAtlas == null) md.textureAtlas = new TextureAtlasBlocks();
    }
}
public class TextureAtlas { public Texture diffuseTexture, normalTexture, specularTexture; public Rect[] uvMapping = new Rect[0]; }
public class TextureAtlasBlocks : TextureAtlas { }
public class BlockTextureData { public static BlockTextureData[] list; }

/// <summary>Loads assets: a blank placeholder named after the asset when its bundle file (any extension) is in the mod's folder, or for the game's own "@:" assets; null otherwise.</summary>
public static class DataLoader
{
    internal static readonly Dictionary<string, UnityEngine.Object> loaded = new Dictionary<string, UnityEngine.Object>();

    public static T LoadAsset<T>(string _uri, bool _ignoreDlcEntitlements = false) where T : UnityEngine.Object
    {
        if (string.IsNullOrEmpty(_uri)) return null;
        string key = typeof(T).Name + "|" + _uri;
        if (loaded.TryGetValue(key, out UnityEngine.Object o) && o != null) return o as T;
        string path = _uri.TrimStart('#'), asset = null;
        int q = path.IndexOf('?');
        if (q >= 0) { asset = path.Substring(q + 1); path = path.Substring(0, q); }
        if (!Exists(path)) return null;
        o = Placeholder(typeof(T), Path.GetFileNameWithoutExtension(asset ?? path));
        loaded[key] = o;
        return o as T;
    }

    private static bool Exists(string _path)
    {
        if (_path.StartsWith("@:")) return true;
        if (!_path.StartsWith("@modfolder(")) return File.Exists(_path);
        int close = _path.IndexOf("):", StringComparison.Ordinal);
        if (close < 0) return false;
        string name = _path.Substring(11, close - 11);
        Mod mod = ModManager.Mods.Find(m => m.Name == name);
        if (mod?.Path == null) return false;
        string file = Path.Combine(mod.Path, _path.Substring(close + 2)), dir = Path.GetDirectoryName(file);
        return File.Exists(file) || Directory.Exists(dir) && Directory.GetFiles(dir, Path.GetFileName(file) + ".*").Length > 0;
    }

    private static UnityEngine.Object Placeholder(Type _t, string _name)
    {
        if (!typeof(Component).IsAssignableFrom(_t) && _t.IsAssignableFrom(typeof(GameObject))) return new GameObject(_name);
        if (_t == typeof(Transform)) return new GameObject(_name).transform;
        if (typeof(Component).IsAssignableFrom(_t)) return new GameObject(_name).AddComponent(_t);
        UnityEngine.Object o = (UnityEngine.Object)Activator.CreateInstance(_t, true);
        o.name = _name;
        return o;
    }
}

public partial class AssetManagement
{
    public partial struct InstanceHandle<T> where T : UnityEngine.Object
    {
        public T Instance;
        public InstanceHandle(T _instance) { Instance = _instance; }
        public void Destroy() { if (Instance != null) UnityEngine.Object.Destroy(Instance is Transform t ? t.gameObject : (UnityEngine.Object)Instance); Instance = null; }
        public static implicit operator InstanceHandle<T>(T _instance) { return new InstanceHandle<T>(_instance); }
    }
}

/// <summary>Chunk keys by ring bucket; RecalcHashSetList merges the buckets into hashSet and list, nearest ring first.</summary>
public partial class BucketHashSetList
{
    public readonly List<HashSet<long>> buckets = new List<HashSet<long>>();
    public readonly HashSet<long> hashSet = new HashSet<long>();
    public readonly List<long> list = new List<long>();
    public void Add(int _bucket, long _key) { while (buckets.Count <= _bucket) buckets.Add(new HashSet<long>()); buckets[_bucket].Add(_key); }
    public void Clear() { foreach (HashSet<long> b in buckets) b.Clear(); hashSet.Clear(); list.Clear(); }
    public void RecalcHashSetList()
    {
        hashSet.Clear(); list.Clear();
        foreach (HashSet<long> b in buckets) foreach (long k in b) if (hashSet.Add(k)) list.Add(k);
    }
}

public static class NGUITools
{
    /// <summary>
    /// Only Camera.main is checked: it is returned when its culling mask includes _layer, and null
    /// otherwise. NGUI's FindCameraForLayer also looks through the other cameras for one that draws
    /// the layer.
    /// </summary>
    public static Camera FindCameraForLayer(int _layer) { Camera c = Camera.main; return c != null && (c.cullingMask & (1 << _layer)) != 0 ? c : null; }
}
public interface INGUIAtlas { Texture texture { get; } UISpriteData GetSprite(string _name); }
public class UISpriteData { public string name; public int x, y, width, height; }

namespace GUI_2
{
    public static partial class UIUtils
    {
        public static string GetButtonIconForAction(InControl.PlayerAction _action) { return _action != null ? "[action:" + _action.Name + "]" : ""; }
    }
}
namespace XMLData.Item { public class ItemData { } }
namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>Live components of T and assets of T loaded so far.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Unity's FindObjectsOfTypeAll returns every loaded object of the type, inactive
            // objects and assets included. This one returns what FindObjectsOfType finds plus only
            // the assets DataLoader has loaded, with duplicates skipped, so any other asset is
            // missing from the result.
            List<T> l = new List<T>(Object.FindObjectsOfType<T>());
            foreach (Object o in DataLoader.loaded.Values) if (o is T t && o != null && !l.Contains(t)) l.Add(t);
            return l.ToArray();
        }
    }
}
