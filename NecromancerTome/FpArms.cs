/*
 * Builds and drives a first-person arms rig while a zombie is possessed, using the game's SDCS rig
 * helpers with a male or female base archetype. Allows and IsFemale read the zombie's entity class
 * to decide whether arms are shown and which archetype to use. Show builds the rig under the
 * camera and strips its scripts, puts it on the HoldingItem layer and tints it; Hide tears it
 * down. Tick, called every frame, blends the rig between idle and attack poses and fires the
 * predicted punch impact, while SetWeapon attaches the held item's model. The Dump methods return
 * diagnostic strings, and Set stores animator parameters that Show reapplies when the rig is
 * rebuilt.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using static SDCSUtils;
using Rendering = UnityEngine.Rendering;

namespace NecromancerTome
{
    //first-person arms for the possessed zombie
    public static class FpArms
    {
        //zombies the rig exists for
        private static readonly string[] Allowed =
        { "zombieArlene", "zombieBiker", "zombieBoe", "zombieBowler", "zombieBurnt", "zombieBusinessMan", "zombieDarlene", "zombieInmate",
            "zombieJanitor", "zombieJoe", "zombieLab", "zombieLumberjack", "zombieMaleHazmat", "zombieMarlene", "zombieMoe", "zombieNurse",
            "zombiePartyGirl", "zombieSkateboarder", "zombieSoldier", "zombieSteve", "zombieTomClark", "zombieUtilityWorker", "zombieYo" };

        /// <summary>
        /// Tick moves the blend at 1/BlendTime per second, so a full change between idle and attack
        /// takes 0.12 s.
        /// </summary>
        public const float BlendTime = 0.12f;
        public const float SwingTime = 0.6f;

        //tweakables
        public static bool Albedo = false; //keep the rig albedo texture
        /// <summary>
        /// Written to the _Tint color of every rig material that has one.
        /// </summary>
        public static Color Tint = new Color(0.6f, 0.6f, 0.6f, 1f); //gray through _Tint

        /// <summary>
        /// Trigger that Punch fires; an empty string makes Punch do nothing.
        /// </summary>
        public static string PunchTrigger = "WeaponFire";
        /// <summary>
        /// Show applies these after Animator.Rebind, and Set adds to them, so values set at runtime
        /// survive a rebuild.
        /// </summary>
        private static readonly Dictionary<string, float> _animParams = new Dictionary<string, float>
            { { "IsAlive", 1f }, { "IsFPV", 1f }, { "WeaponHoldType", 0f } };

        /// <summary>
        /// Attack-pose position: Tick multiplies x and y by the field-of-view factor and leaves z
        /// as it is.
        /// </summary>
        public static Vector3 Offset = new Vector3(0f, -1.7f, 0.02f);
        /// <summary>
        /// Tick compares the camera's field of view with this value to scale the arms in the attack
        /// pose.
        /// </summary>
        public static float ArmsFov = 45f; //fov the arms are laid out for, 1 or less: no compensation

        /// <summary>
        /// Non-null exactly while arms are shown; Active and most methods test this field.
        /// </summary>
        private static GameObject _rig;
        private static SDCSUtils.TransformCatalog _bones;

        public static bool Active { get { return _rig != null; } }

        //model for the held item
        private static AssetManagement.InstanceHandle<GameObject> _weapon;
        private static int _weaponType = -1; //ItemValue.type the model is for, null/empty is -1
        private static bool _layerWasShown; //HoldingItem layer was already drawn before the rig took it

        public static bool IsFemale(EntityAlive _z)
        {
            if (_z == null || !EntityClass.list.TryGetValue(_z.entityClass, out EntityClass ec) || ec?.Properties == null)
                return false;
            string sound = ec.Properties.GetString("SoundAlert"); //no gender key, SoundAlert is voice pack name
            // Lower-cased before matching, so "Female" also counts.
            return sound != null && sound.ToLowerInvariant().Contains("female");
        }

        //zombie has a class the rig exists for
        public static bool Allows(EntityAlive _z)
        {
            // False for a null zombie, a class missing from EntityClass.list, or a class with no
            // name.
            if (_z == null || !EntityClass.list.TryGetValue(_z.entityClass, out EntityClass ec) || ec == null || ec.entityClassName == null)
                return false;
            string cls = ec.entityClassName;
            // Crawler classes are rejected before the prefix check, even when they start with an
            // allowed name.
            if (cls.Contains("Crawler"))
                return false;
            // Prefix match: a class such as "zombieJoeFeral" starts with "zombieJoe" and is
            // allowed.
            foreach (string key in Allowed)
            {
                if (cls.StartsWith(key)) //variants share the base rig
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing while a rig already exists; Rebuild calls Hide first to force a new one.
        /// </summary>
        public static void Show(EntityPlayerLocal _player, EntityAlive _z)
        {
            if (_rig != null || _player == null || _z == null)
                return;
            Archetype archetype = Archetype.GetArchetype(IsFemale(_z) ? "BaseFemale" : "BaseMale");
            Transform cam = _player.cameraTransform;
            if (archetype == null || cam == null)
            {
                Debug.LogWarning("[NecromancerTome] FpArms: нет архетипа или камеры - рук не будет");
                return;
            }
            // With ParentCamera false the rig goes under the camera's UFPSRoot child, or the
            // camera itself if there is no such child.
            Transform parent = ParentCamera? cam : (cam.FindInChildren("UFPSRoot") ?? cam);
            // The SDCS setup reads the static tmpArchetype and tmpAssetsOwner, so they are swapped
            // for this build and restored in finally, even if setup throws.
            Archetype prevArchetype = tmpArchetype;
            SDCSUtils.AssetRefs prevAssetsOwner = tmpAssetsOwner;
            try
            {
                tmpArchetype = archetype;
                setupRig(ref _rig, ref _bones, baseRigFPPrefab, parent, FPAnimController);
                tmpAssetsOwner = GetAssetOwnerForRig(_rig);
                setupBase(_rig, _bones, basePartsFP, true);
            }
            finally
            {
                tmpArchetype = prevArchetype;
                tmpAssetsOwner = prevAssetsOwner;
            }
            // Starts at the attack Offset; from the next Tick on, the position follows the blend.
            _rig.transform.SetLocalPositionAndRotation(Offset, Quaternion.identity);
            int stripped = 0;
            // The second pass fetches the scripts again and destroys any still left on the rig;
            // stripped counts each destroy call across both passes.
            for (int pass = 0; pass < 2; pass++)
            {
                MonoBehaviour[] scripts = _rig.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = scripts.Length - 1; i >= 0; i--)
                {
                    if (scripts[i] != null)
                    {
                        UnityEngine.Object.DestroyImmediate(scripts[i]);
                        stripped++;
                    }
                }
            }
            _rig.SetActive(true);
            // Rebind runs after the scripts are stripped, and then the stored parameters are
            // applied to the rebound animator.
            Animator anim = _rig.GetComponent<Animator>();
            if (anim != null)
            {
                anim.enabled = true;
                // AlwaysAnimate keeps the animator updating even when its renderers are not
                // visible.
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                anim.Rebind();
                foreach (KeyValuePair<string, float> p in _animParams)
                    SetParam(anim, p.Key, p.Value);
            }
            Debug.Log("[NecromancerTome] FpArms: снято скриптов " + stripped + ", аниматор " + (anim != null ? anim.runtimeAnimatorController?.name : "нет"));
            _rig.name = "necroZombieArmsFP";
            // Renderers are moved to HoldingItem, the layer the player's first-person view turns
            // on below.
            int layer = LayerMask.NameToLayer("HoldingItem");
            int mats = 0;
            foreach (SkinnedMeshRenderer smr in _rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                smr.gameObject.layer = layer;
                foreach (Material mat in smr.sharedMaterials)
                {
                    // Only materials with a _Tint color are changed and counted; with Albedo false
                    // their _Albedo texture is cleared too.
                    if (mat != null && mat.HasColor("_Tint"))
                    {
                        mat.SetColor("_Tint", Tint);
                        if (!Albedo && mat.HasProperty("_Albedo"))
                            mat.SetTexture("_Albedo", null);
                        mats++;
                    }
                }
            }
            // Colliders are disabled so the arms take part in no physics or hits.
            foreach (Collider col in _rig.GetComponentsInChildren<Collider>(true))
                col.enabled = false;
            //joints without a connected body are hidden
            foreach (HingeJoint joint in _rig.GetComponentsInChildren<HingeJoint>(true))
            {
                if (joint.connectedBody == null)
                    joint.gameObject.SetActive(false);
            }
            // Records whether the player camera already drew HoldingItem, so Hide turns the layer
            // off only if Show was the one that turned it on.
            _layerWasShown = _player.playerCamera != null && (_player.playerCamera.cullingMask & (1 << layer)) != 0;
            _player.ShowHoldingItemLayer(true);
            Debug.Log("[NecromancerTome] FpArms: руки " + archetype.Name + " для " + _z.EntityName + ", серых материалов " + mats + ", родитель " + parent.name);
        }

        /// <summary>
        /// Diagnostic text: rig state, its parent, and each renderer's visibility and bounds, plus
        /// whether every camera draws the HoldingItem layer.
        /// </summary>
        public static string Dump()
        {
            if (_rig == null)
                return "рук нет (вид от третьего лица или зомби не из списка)";
            Camera main = Camera.main;
            Transform parent = _rig.transform.parent;
            string t = "активны " + _rig.activeInHierarchy + ", родитель " + (parent != null ? parent.name + (parent.gameObject.activeInHierarchy ? "" : " (ВЫКЛЮЧЕН)") : "нет") + ", сдвиг " + _rig.transform.localPosition.ToString("F2");
            foreach (SkinnedMeshRenderer smr in _rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Bounds center in the main camera's local space, or world space when there is no
                // main camera.
                Vector3 center = main != null ? main.transform.InverseTransformPoint(smr.bounds.center) : smr.bounds.center;
                t += "\n  " + smr.name + ": вкл " + smr.enabled + "/" + smr.gameObject.activeInHierarchy + ", виден " + smr.isVisible + ", слой " + LayerMask.LayerToName(smr.gameObject.layer)
                    + ", центр от камеры " + center.ToString("F2") + ", размер " + smr.bounds.size.ToString("F2");
            }
            foreach (Camera cam in Camera.allCameras)
                t += "\n  камера " + cam.name + (cam == main ? " (main)" : "") + ": слой HoldingItem " + ((cam.cullingMask & (1 << LayerMask.NameToLayer("HoldingItem"))) != 0 ? "рисует" : "нет") + ", near " + cam.nearClipPlane.ToString("F3");
            return t;
        }

        /// <summary>
        /// Looked up on each access; null when no rig exists.
        /// </summary>
        private static Animator Anim
        {
            get { return _rig != null ? _rig.GetComponent<Animator>() : null; }
        }
        
        //fov blend: called every frame
        //blend 1 is attack position, 0 idle
        public static Vector3 IdleOffset = new Vector3(0f, -1.55f, 0.05f); //idle arm position
        private static float _blend; //0 idle .. 1 attack
        public static bool ParentCamera = true; //parent the rig to the camera or to UFPSRoot
        private static bool _inAttack; //swing animation is playing
        private static float _impactAt; //time of the predicted hit, 0 none

        /// <summary>
        /// Called when a swing starts; the predicted hit time is at least 0.01 s ahead, so a
        /// raycast time of 0 still schedules an impact.
        /// </summary>
        public static void OnSwingEnter(float _raycastTime)
        {
            _inAttack = true;
            _impactAt = Time.time + Mathf.Max(0.01f, _raycastTime);
        }
        public static void OnSwingExit()
        {
            _inAttack = false;
        }
        /// <summary>
        /// Clears Possession.ForceImpact.
        /// </summary>
        public static void OnZombieHit()
        {
            Possession.ForceImpact = false;
        }

        /// <summary>
        /// Per-frame update: fires a due impact once, then scales and places the rig from the
        /// current blend.
        /// </summary>
        public static void Tick(Camera _cam)
        {
            if (_rig == null)
                return;
            // _impactAt returns to 0 after firing, so each swing triggers at most one FpImpact.
            if (_impactAt > 0f && Time.time >= _impactAt)
            {
                _impactAt = 0f;
                Possession.FpImpact();
            }
            float factor = 1;
            // Example: camera FOV 65 and ArmsFov 45 give tan(32.5°)/tan(22.5°) ≈ 0.637/0.414 ≈
            // 1.54; with ArmsFov at 1 or less the factor stays 1.
            if (_cam != null && ArmsFov > 1f)
                factor = Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Tan(ArmsFov * 0.5f * Mathf.Deg2Rad);
            // Uses scaled Time.deltaTime, unlike the slide reveal, so the blend holds still while
            // time scale is zero.
            _blend = Mathf.MoveTowards(_blend, _inAttack ? 1 : 0, Time.deltaTime / BlendTime);
            // Idle keeps scale 1; full attack scales x and y by the factor, and z stays 1.
            float xyScale = Mathf.Lerp(1f, factor, _blend);
            _rig.transform.localScale = new Vector3(xyScale, xyScale, 1f);
            _rig.transform.localPosition = Vector3.Lerp(IdleOffset, new Vector3(Offset.x * factor, Offset.y * factor, Offset.z), _blend);
        }

        /// <summary>
        /// Fires any named trigger on the rig's animator; returns a status text.
        /// </summary>
        public static string Trigger(string _name)
        {
            Animator anim = Anim;
            if (anim == null)
                return "рук нет";
            anim.SetTrigger(_name);
            return "триггер " + _name;
        }

        /// <summary>
        /// Diagnostic text listing each animator layer with its weight and playing clips, then
        /// every parameter's value; triggers show as "trigger".
        /// </summary>
        public static string DumpAnim()
        {
            Animator anim = Anim;
            if (anim == null)
                return "рук нет";
            string t = "аниматор вкл " + anim.enabled + ", контроллер " + anim.runtimeAnimatorController?.name + ", слоёв " + anim.layerCount;
            for (int layer = 0; layer < anim.layerCount; layer++)
            {
                string playing = "";
                foreach (AnimatorClipInfo info in anim.GetCurrentAnimatorClipInfo(layer))
                    playing += " " + info.clip?.name + "(" + info.weight.ToString("F2") + ")";
                t += "\n  слой " + layer + " " + anim.GetLayerName(layer) + " вес " + anim.GetLayerWeight(layer).ToString("F2") + ":" + playing;
            }
            foreach (AnimatorControllerParameter p in anim.parameters)
            {
                // Invariant culture keeps the decimal point the same whatever the system locale.
                string v = p.type == AnimatorControllerParameterType.Float ? anim.GetFloat(p.name).ToString("F2", CultureInfo.InvariantCulture) :
                           p.type == AnimatorControllerParameterType.Int ? anim.GetInteger(p.name).ToString() :
                           p.type == AnimatorControllerParameterType.Bool ? anim.GetBool(p.name).ToString() : "trigger";
                t += "\n  " + p.name + " = " + v;
            }
            return t;
        }

        /// <summary>
        /// Diagnostic text listing every shader property of each rig material, keyed by renderer,
        /// material and shader name.
        /// </summary>
        public static string DumpMat()
        {
            if (_rig == null)
                return "рук нет";
            string t = "";
            foreach (SkinnedMeshRenderer smr in _rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                foreach (Material mat in smr.sharedMaterials)
                {
                    if (mat == null)
                        continue;
                    t += "\n  " + smr.name + " / " + mat.name + " / " + mat.shader.name + ":";
                    for (int i = 0; i < mat.shader.GetPropertyCount(); i++)
                    {
                        Rendering.ShaderPropertyType type = mat.shader.GetPropertyType(i);
                        string pn = mat.shader.GetPropertyName(i);
                        // Colors and textures are printed by type; every other property type is
                        // read with GetFloat.
                        if (type == Rendering.ShaderPropertyType.Color)
                            t += " " + pn + "=" + mat.GetColor(pn);
                        else if (type == Rendering.ShaderPropertyType.Texture)
                            t += " " + pn + "[" + (mat.GetTexture(pn) != null ? mat.GetTexture(pn).name : "-") + "]";
                        else
                            t += " " + pn + "=" + mat.GetFloat(pn).ToString("F2", CultureInfo.InvariantCulture);
                    }
                }
            }
            return t;
        }

        /// <summary>
        /// Rebuilds the rig only when one already exists and possession is active with a zombie.
        /// </summary>
        public static void Rebuild()
        {
            if (_rig == null || !Possession.Active || Possession.Zombie == null)
                return;
            EntityPlayerLocal p = Possession.Player;
            // Hide resets the weapon type to -1, so the next SetWeapon with an item attaches its
            // model again.
            Hide(p);
            Show(p, Possession.Zombie);
        }

        /// <summary>
        /// Destroys the held item and the rig and clears the bone catalog; does nothing when no rig
        /// exists.
        /// </summary>
        public static void Hide(EntityPlayerLocal _player)
        {
            if (_rig == null)
                return;
            // Turns the layer off only if it was off before Show; _player may be null here.
            if (!_layerWasShown) 
                _player?.ShowHoldingItemLayer(false);
            DestroyWeapon();
            SDCSUtils.UnloadViz(_rig); 
            _rig = null;
            _bones = null;
            Debug.Log("[NecromancerTome] FpArms: руки убраны");
        }

        /// <summary>
        /// Fires PunchTrigger directly on the animator, with no check that the parameter exists.
        /// </summary>
        public static void Punch()
        {
            Animator anim = Anim;
            if (anim != null && !string.IsNullOrEmpty(PunchTrigger))
                anim.SetTrigger(PunchTrigger);
        }

        //item in the hand, its model goes on the RightWeapon bone
        public static void SetWeapon(ItemValue _iv)
        {
            // A null or empty item maps to -1, the same value as no weapon, so clearing an empty
            // hand does nothing.
            int type = _iv != null && !_iv.IsEmpty() ? _iv.type : -1;
            // Returns early without a rig, so the requested type is not stored; the same type is
            // not loaded twice.
            if (_rig == null || type == _weaponType)
                return;
            // DestroyWeapon sets the type to -1, so the new type must be stored after it.
            DestroyWeapon();
            _weaponType = type;
            Animator anim = Anim;
            ItemClass ic = type >= 0? _iv.ItemClass : null;
            // The model is only attached when the rig has a RightWeapon bone; without it the log
            // reports the missing bone.
            Transform hold = _rig.transform.FindInChilds("RightWeapon", false);
            if (ic != null && hold != null)
            {
                // Clones the item's hold model straight under the bone, then resets its local
                // position and rotation to the bone's.
                _weapon = ic.CloneModel(_iv, hold, BlockShape.MeshPurpose.Hold);
                GameObject go = _weapon.Instance;
                if (go != null)
                {
                    go.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                    // A zero correction scale means the item keeps its own scale.
                    Vector3 scale = ic.GetCorrectionScale(); //zero means no correction
                    if (!scale.Equals(Vector3.zero))
                        go.transform.localScale = ic.GetCorrectionScale();
                    int holdingLayer = LayerMask.NameToLayer("HoldingItem");
                    foreach (Transform child in go.GetComponentsInChildren<Transform>(true))
                        child.gameObject.layer = holdingLayer;
                    foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                        col.enabled = false;
                    // The model is kept but deactivated for items marked HoldingItemHidden.
                    go.SetActive(!ic.HoldingItemHidden);
                }
            }
            if (anim != null)
            {
                // An empty hand uses hold type 0, the same as the initial value in _animParams.
                SetParam(anim, "WeaponHoldType", ic != null ? ic.HoldType.Value : 0f);
                // Through SetParam, a trigger parameter is fired and a bool one is set true.
                SetParam(anim, "ItemHasChangedTrigger", 1f);
            }
            Debug.Log("[NecromancerTome] FpArms: в руке " + (ic == null ? "ничего - кулаки" : ic.Name + " (хват " + ic.HoldType.Value + (_weapon.Instance != null ? "" : ", БЕЗ модели") + ")") + (hold == null && ic != null ? " - кость RightWeapon не найдена" : ""));
        }

        /// <summary>
        /// Detaches and deactivates the model before destroying it through its handle, then resets
        /// the handle and type.
        /// </summary>
        private static void DestroyWeapon()
        {
            if (_weapon.Instance != null)
            {
                _weapon.Instance.transform.SetParent(null, false);
                _weapon.Instance.SetActive(false);
                _weapon.Destroy();
            }
            _weapon = default(AssetManagement.InstanceHandle<GameObject>);
            _weaponType = -1;
        }

        //sets a controller parameter by its type, false if the controller has no such parameter
        private static bool SetParam(Animator _a, string _name, float _v)
        {
            // Only the first parameter with the given name is set.
            foreach (AnimatorControllerParameter p in _a.parameters)
            {
                if (p.name != _name)
                    continue;
                switch (p.type)
                {
                    case AnimatorControllerParameterType.Float: _a.SetFloat(_name, _v); break;
                    // The value is cast to int, so 1.7 becomes 1.
                    case AnimatorControllerParameterType.Int: _a.SetInteger(_name, (int)_v); break;
                    case AnimatorControllerParameterType.Bool: _a.SetBool(_name, _v != 0f); break;
                    // Trigger parameters land here and are fired whatever the value.
                    default: _a.SetTrigger(_name); break;
                }
                return true;
            }
            return false;
        }

        //sets a parameter and remembers it, so it is applied again when the rig is rebuilt
        public static string Set(string _name, float _v)
        {
            // Returns a status text; the value is stored only if the controller has the parameter.
            Animator anim = Anim;
            if (anim == null)
                return "рук нет";
            if (!SetParam(anim, _name, _v))
                return "нет параметра " + _name;
            // Stored values are reapplied by Show after the next rebuild.
            _animParams[_name] = _v;
            return _name + " = " + _v.ToString(CultureInfo.InvariantCulture);
        }
    }
}
