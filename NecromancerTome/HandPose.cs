/*
 * Poses the first-person arms by overwriting rig bone rotations after animation, once per
 * LateUpdate. Init creates a persistent object carrying HandPoseDriver, whose LateUpdate calls
 * Apply. The presets and SetFingers fill Overrides, which hold local Euler angles keyed by bone
 * name, and CamOverrides, which hold camera-relative rotations; they then set Enabled. Apply can
 * first snap the skeleton back to a frozen snapshot, then writes the local overrides, moves the
 * knife, plays the jab, and finally writes the camera-relative rotations. Every bone is looked up
 * through Bone, whose name cache is rebuilt whenever the rig object changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NecromancerTome
{
    // Поза рук первого лица: правит кости рига (плечо, предплечье, пальцы) поверх анимации.
    // Apply() вызывается из LateUpdate драйвера.
    public static class HandPose
    {
        /// <summary>
        /// Apply writes a pose only while this is true and at least one of the two dictionaries is
        /// non-empty. Every preset sets it to true and ResetAll sets it to false.
        /// </summary>
        public static bool Enabled;
        /// <summary>
        /// Values are Euler degrees and are applied as localRotation through Quaternion.Euler. A
        /// key with no matching bone is skipped silently.
        /// </summary>
        public static readonly Dictionary<string, Vector3> Overrides = new Dictionary<string, Vector3>();
        /// <summary>
        /// Each value is multiplied onto the camera's world rotation. Apply writes these last, so
        /// they win over Overrides and over the jab for the same bone.
        /// </summary>
        public static readonly Dictionary<string, Quaternion> CamOverrides = new Dictionary<string, Quaternion>();

        /// <summary>
        /// _rig is the rig the bone cache was built from. Setting it to null forces the cache to be
        /// rebuilt on the next Bone call. _host only guards Init.
        /// </summary>
        static GameObject _rig, _host;
        /// <summary>
        /// When true and a pose is active, Apply restores the frozen snapshot before writing
        /// overrides, so bones without an override stay still.
        /// </summary>
        public static bool Freeze = true;
        /// <summary>
        /// Freezes the skeleton even when no pose is active, through Apply's early-return branch.
        /// </summary>
        public static bool HoldStill;
        /// <summary>
        /// Parallel lists that share one index per bone. Unfreeze always clears all three together.
        /// </summary>
        static readonly List<Transform> _frozen = new List<Transform>();
        static readonly List<Vector3> _frozenPos = new List<Vector3>();
        static readonly List<Quaternion> _frozenRot = new List<Quaternion>();

        public static void Init()
        {
            // A repeated call does nothing. DontDestroyOnLoad keeps the driver alive across scene
            // loads.
            if (_host != null) return;
            _host = new GameObject("NecroHandPose");
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.AddComponent<HandPoseDriver>();
        }

        // Кости рига первого лица (baseRigFP) по имени; кэш перечитывается при смене рига
        public static Transform Bone(string _name)
        {
            EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
            // Returns null when there is no world or player, when emodel is not EModelSDCS, or
            // when baseRigFP is missing.
            GameObject rig = (player?.emodel as EModelSDCS)?.baseRigFP;
            if (rig == null) return null;
            if (rig != _rig)
            {
                _rig = rig;
                _bones.Clear();
                // Inactive children are included. When two bones share a name, only the first one
                // found is cached.
                foreach (Transform t in rig.GetComponentsInChildren<Transform>(true))
                    if (!_bones.ContainsKey(t.name)) _bones[t.name] = t;
            }
            Transform b;
            // A cached transform that Unity has destroyed compares equal to null, so callers' null
            // checks skip it. Clearing _rig makes the next call rebuild the cache. A name that is
            // not in the cache leaves the cache as it is.
            if (_bones.TryGetValue(_name, out b) && b == null) _rig = null; // рига уже нет — перечитать
            return b;
        }

        public static Transform Camera()
        {
            return GameManager.Instance?.World?.GetPrimaryPlayer()?.cameraTransform;
        }

        static readonly System.Collections.Generic.Dictionary<string, Transform> _bones
            = new System.Collections.Generic.Dictionary<string, Transform>();

        /// <summary>
        /// Hands the bones back to animation. It stops NecroView, cancels the knife move and any
        /// jab, drops the snapshot, and clears the cache so the next Bone call reads the rig again.
        /// </summary>
        public static void ResetAll()
        {
            Enabled = false;
            KnifeToLeft = false;
            NecroView.Stop();
            Overrides.Clear();
            CamOverrides.Clear();
            _jabStart = -1f;
            Unfreeze();
            _bones.Clear();
            _rig = null;
        }

        /// <summary>
        /// Drops the snapshot. The next FreezeBones call takes a new one.
        /// </summary>
        public static void Unfreeze()
        {
            _frozen.Clear();
            _frozenPos.Clear();
            _frozenRot.Clear();
            _frozenRig = null;
        }

        // Замораживает кости первого лица на кадре входа в действие и каждый апдейт
        // возвращает их к этому кадру
        static GameObject _frozenRig;
        /// <summary>
        /// The hash is computed once and reused for every GetInteger call.
        /// </summary>
        static int _actionIndexHash = Animator.StringToHash("ItemActionIndex");
        static void FreezeBones()
        {
            Transform hips = Bone("Hips");
            if (hips == null) return;
            // A new snapshot is taken when none exists, when the rig has changed since the
            // capture, or when the first captured bone has been destroyed. Otherwise the existing
            // snapshot is restored.
            if (_frozenRig != _rig || _frozen.Count == 0 || _frozen[0] == null)
            {
                Unfreeze();
                // _rig is current here, because Bone("Hips") just returned a live transform.
                Animator anim = _rig.GetComponent<Animator>();
                // The capture is skipped while ItemActionIndex is not -1 or layer 0 is in
                // transition. The lists stay empty, so the next frame tries again.
                if (anim != null && (anim.GetInteger(_actionIndexHash) != -1 || anim.IsInTransition(0)))
                    return; // идёт действие или переход — кадр не снимать
                // The snapshot covers Hips itself and every descendant, inactive ones included, in
                // local space.
                foreach (Transform t in hips.GetComponentsInChildren<Transform>(true))
                {
                    _frozen.Add(t);
                    _frozenPos.Add(t.localPosition);
                    _frozenRot.Add(t.localRotation);
                }
                _frozenRig = _rig;
                Debug.Log("[NecromancerTome] HandPose: заморожено костей " + _frozen.Count);
            }
            else
            {
                // Destroyed entries are skipped. The rest get back the local pose they had when
                // captured.
                for (int i = 0; i < _frozen.Count; i++)
                    if (_frozen[i] != null)
                    {
                        _frozen[i].localPosition = _frozenPos[i];
                        _frozen[i].localRotation = _frozenRot[i];
                    }
            }
        }

        public static void Apply()
        {
            // With no pose active, the bones are only held still or released.
            if (!Enabled || (Overrides.Count == 0 && CamOverrides.Count == 0))
            {
                if (HoldStill) FreezeBones();
                else if (_frozen.Count > 0) Unfreeze(); // вышли из действия — отдать кости назад
                // The knife still follows the left hand when Enabled is set but both dictionaries
                // are empty.
                if (KnifeToLeft && Enabled) ApplyKnifeToLeft();
                return;
            }
            // The snapshot is restored first so that the overrides below are written on top of it.
            if (Freeze) FreezeBones();
            foreach (KeyValuePair<string, Vector3> kv in Overrides)
            {
                Transform b = Bone(kv.Key);
                if (b != null) b.localRotation = Quaternion.Euler(kv.Value);
            }
            if (KnifeToLeft) ApplyKnifeToLeft();
            // The camera is fetched only when camera overrides or a running jab need it.
            Transform cam = CamOverrides.Count > 0 || _jabStart >= 0f ? Camera() : null;
            // The jab turns the arm after the local overrides. Camera-relative bones written next
            // therefore keep their exact rotation.
            ApplyJab(cam);
            if (cam != null)
                foreach (KeyValuePair<string, Quaternion> kv in CamOverrides)
                {
                    Transform b = Bone(kv.Key);
                    // Sets the world rotation, for example a hand that stays fixed relative to the
                    // view.
                    if (b != null) b.rotation = cam.rotation * kv.Value;
                }
        }

        // Удар тыка ножом: плечо доворачивается так, чтобы кисть встала на линию взгляда камеры;
        // вход и выход — одним синусоидальным толчком за JabTime
        public const float JabTime = 0.25f;
        /// <summary>
        /// The fraction of the full aligning rotation reached at the peak of the jab.
        /// </summary>
        public const float JabAmount = 0.35f;
        /// <summary>
        /// A value of -1 means no jab is running. Calling Jab again restarts the timer.
        /// </summary>
        static float _jabStart = -1f;
        public static void Jab() { _jabStart = Time.time; }
        static void ApplyJab(Transform _cam)
        {
            if (_jabStart < 0f) return;
            // For example, 0.125 s after Jab, p = 0.5 and sin(0.5π) = 1, so the arm turns 35% of
            // the way. The weight is 0 at both ends. A jab that Apply never reaches simply expires
            // the next time it is reached.
            float p = (Time.time - _jabStart) / JabTime;
            if (p >= 1f) { _jabStart = -1f; return; }
            Transform arm = Bone("RightArm"), hand = Bone("RightHand");
            if (_cam == null || arm == null || hand == null) return;
            Vector3 axis = hand.position - arm.position;
            // The target is the point on the camera's forward ray that lies at the same depth as
            // the hand.
            Vector3 target = _cam.position +
                             _cam.forward * Vector3.Dot(hand.position - _cam.position, _cam.forward);
            // The step rotates the shoulder-to-hand direction onto the shoulder-to-target
            // direction.
            Quaternion step = Quaternion.FromToRotation(axis, target - arm.position);
            // The weighted world-space step is pre-multiplied onto the arm's current world
            // rotation.
            arm.rotation = Quaternion.Slerp(Quaternion.identity, step, Mathf.Sin(p * Mathf.PI) * JabAmount) * arm.rotation;
        }

        // Поворот кисти относительно камеры: ладонь по +X, затем тильт, наклон назад и разворот
        public static Quaternion PalmToCamera(float _tilt, float _back, float _turn)
        {
            // In camera space, the base rotation points the hand's forward along +X with its up
            // along +Z. Tilt around Z is applied first, then back around X, then turn around Y.
            Quaternion flat = Quaternion.LookRotation(Vector3.right, Vector3.forward);
            return Quaternion.AngleAxis(_turn, Vector3.up) *
                   Quaternion.AngleAxis(_back, Vector3.right) *
                   Quaternion.AngleAxis(_tilt, Vector3.forward) * flat;
        }

        // Пальцы из трёх сегментов: загиб на всех, веер только на первом
        static readonly string[] Fingers = { "Index", "Middle", "Ring", "Pinky" };
        /// <summary>
        /// This writes segments 1 to 3 of each finger under keys such as "RightHandIndex1". The
        /// curl goes on Z for every segment, and the spread on Y for segment 1 only. The thumb is
        /// not touched.
        /// </summary>
        public static void SetFingers(string _side, float _curl, float _spread)
        {
            // With spread 12, the index finger gets 12, middle 4, ring -4 and pinky -12.
            float[] dir = { 1f, 1f / 3f, -1f / 3f, -1f }; // от указательного к мизинцу
            for (int f = 0; f < Fingers.Length; f++)
                for (int s = 1; s <= 3; s++)
                    Overrides[_side + "Hand" + Fingers[f] + s] =
                        s == 1 ? new Vector3(0f, _spread * dir[f], _curl)
                               : new Vector3(0f, 0f, _curl);
        }

        // Готовые позы
        public static void PresetOpen()
        {
            // Like the other presets, this one clears the knife flag and the camera overrides, so
            // nothing from the previous pose carries over.
            KnifeToLeft = false;
            // Unlike PresetDeny and PresetPifPaf, this preset does not call Unfreeze, so an
            // existing snapshot stays in use.
            Overrides.Clear();
            CamOverrides.Clear();
            Overrides["RightArm"]      = new Vector3(330.8f, 34.9f, 24.3f);
            Overrides["RightArmRoll"]  = new Vector3(349.7f, 0f, 0f);
            Overrides["RightForeArm"]  = new Vector3(0f, 88.4f, 0f);
            Overrides["RightHand"]     = new Vector3(13.3f, 325.8f, 7.7f);
            // All four fingers get a nearly straight curl of 3°. The thumb is then posed on its
            // own.
            SetFingers("Right", 3f, 0f);
            Overrides["RightHandThumb1"] = new Vector3(55f, 68.6f, 40.6f);
            Overrides["RightHandThumb2"] = new Vector3(0f, 0f, 0f);
            Overrides["RightHandThumb3"] = new Vector3(0f, 0f, 0f);
            Enabled = true;
        }

        // Левая рука опущена вдоль тела
        static void LeftArmDown() { Overrides["LeftArm"] = new Vector3(30f, 13.6f, 57.3f); }

        public static void PresetDeny()
        {
            KnifeToLeft = false;
            Overrides.Clear();
            CamOverrides.Clear();
            Overrides["RightArm"]      = new Vector3(345.8f, 34.9f, 24.3f);
            Overrides["RightArmRoll"]  = new Vector3(349.7f, 0f, 0f);
            Overrides["RightForeArm"]  = new Vector3(0f, 88.4f, 0f);
            Overrides["RightHand"]     = new Vector3(45f, 0f, 0f);
            // Index and pinky keep a 3° curl with spread 12 and -12. Middle and ring are
            // overwritten below.
            SetFingers("Right", 3f, 12f);
            for (int s = 1; s <= 3; s++)
            {
                // The middle and ring fingers curl 80° on segments 1 and 2 and 55° on segment 3.
                float curl = s == 3 ? 55f : 80f;
                Overrides["RightHandMiddle" + s] = new Vector3(0f, 0f, curl);
                Overrides["RightHandRing" + s]   = new Vector3(0f, 0f, curl);
            }
            Overrides["RightHandThumb1"] = new Vector3(55f, 68.6f, 75f);
            Overrides["RightHandThumb2"] = new Vector3(0f, 0f, 40f);
            Overrides["RightHandThumb3"] = new Vector3(0f, 0f, 30f);
            LeftArmDown();
            // The snapshot is dropped so that Freeze captures the skeleton again for this pose.
            Unfreeze();
            Enabled = true;
        }

        public static void PresetPifPaf()
        {
            KnifeToLeft = false;
            Overrides.Clear();
            CamOverrides.Clear();
            Overrides["RightArm"]      = new Vector3(330.8f, 34.9f, 24.3f);
            Overrides["RightArmRoll"]  = new Vector3(349.7f, 0f, 0f);
            Overrides["RightForeArm"]  = new Vector3(0f, 88.4f, 0f);
            // The hand is set relative to the camera, so Apply needs the camera for this preset.
            CamOverrides["RightHand"]  = PalmToCamera(-90f, 0f, -119f);
            for (int s = 1; s <= 3; s++)
            {
                // Index and middle stay almost straight with a small opposite spread. Ring and
                // pinky are curled in.
                Overrides["RightHandIndex" + s]  = new Vector3(0f, s == 1 ? -3f : 0f, 3f);
                Overrides["RightHandMiddle" + s] = new Vector3(0f, s == 1 ? 2f : 0f, 3f);
                float curl = s == 3 ? 55f : 80f;
                Overrides["RightHandRing" + s]  = new Vector3(0f, 0f, curl);
                Overrides["RightHandPinky" + s] = new Vector3(0f, 0f, curl);
            }
            Overrides["RightHandThumb1"] = new Vector3(55f, 68.6f, 20f);
            Overrides["RightHandThumb2"] = new Vector3(0f, 0f, 0f);
            Overrides["RightHandThumb3"] = new Vector3(0f, 0f, 0f);
            LeftArmDown();
            Unfreeze();
            Enabled = true;
        }

        // Нож основного мода переносится в левую руку: смещение и поворот относительно кости
        // LeftHand, только в виде от первого лица
        public static bool KnifeToLeft;
        /// <summary>
        /// These are an offset and a rotation in LeftHand's local space, combined through
        /// TransformPoint and rotation multiplication.
        /// </summary>
        static readonly Vector3 KnifeLeftPos = new Vector3(-0.0832f, -0.0354f, 0.0186f);
        static readonly Quaternion KnifeLeftRot = new Quaternion(0.56471f, -0.62192f, -0.41297f, 0.35182f);

        static void ApplyKnifeToLeft()
        {
            Transform left = Bone("LeftHand");
            // HeldTweak.Model supplies the transform that is moved.
            Transform knife = HeldTweak.Model();
            EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
            // Comparing with true turns a missing player or a different model type into false.
            bool isFpv = (player?.emodel as EModelSDCS)?.IsFPV == true;
            // The knife moves only when the left hand, the knife and first-person view are all
            // present.
            if (left != null && knife != null && isFpv)
                knife.SetPositionAndRotation(left.TransformPoint(KnifeLeftPos), left.rotation * KnifeLeftRot);
        }

        /// <summary>
        /// Poses the whole right arm, including the support bones. Unlike the other presets, it
        /// turns KnifeToLeft on rather than off.
        /// </summary>
        public static void PresetThread()
        {
            Overrides.Clear();
            CamOverrides.Clear();
            Overrides["RightShoulder"]             = new Vector3(0f, 180f, 180f);
            Overrides["Right_sup_shoulder_01"]     = new Vector3(0f, 0f, 0f);
            Overrides["Right_sup_shoulder_02"]     = new Vector3(0f, 0f, 0f);
            Overrides["Right_sup_trap_01"]         = new Vector3(0f, 0f, 0f);
            Overrides["RightArm"]                  = new Vector3(311.4f, 24.9f, 39.2f);
            Overrides["Right_sup_arm_01"]          = new Vector3(0f, 0f, 358.2f);
            Overrides["RightArmRoll"]              = new Vector3(357.9f, 0f, 0f);
            Overrides["RightForeArm"]              = new Vector3(0f, 79.9f, 0f);
            Overrides["Right_sup_elbow_00"]        = new Vector3(0f, 332.8f, 0f);
            Overrides["RightForeArmRoll"]          = new Vector3(8.7f, 0f, 0f);
            Overrides["RightHand"]                 = new Vector3(7.2f, 346.5f, 5.4f);
            Overrides["RightHandIndex0"]           = new Vector3(0f, 0f, 0f);
            Overrides["Right_sup_index_00"]        = new Vector3(0f, 0f, 17.3f);
            Overrides["Right_sup_index_00_palm"]   = new Vector3(0f, 0f, 15.6f);
            Overrides["RightHandIndex1"]           = new Vector3(2.6f, 2.9f, 31.3f);
            Overrides["Right_sup_index_01_under"]  = new Vector3(0f, 0f, 3.5f);
            Overrides["RightHandIndex2"]           = new Vector3(0f, 0f, 52.8f);
            Overrides["Right_sup_index_02"]        = new Vector3(0f, 0f, 333.6f);
            Overrides["Right_sup_index_02_under"]  = new Vector3(0f, 0f, 5.1f);
            Overrides["RightHandIndex3"]           = new Vector3(0f, 0f, 77f);
            Overrides["Right_sup_index_03"]        = new Vector3(0f, 0f, 321.5f);
            Overrides["RightHandIndex4"]           = new Vector3(0f, 0f, 0f);
            Overrides["RightHandMiddle0"]          = new Vector3(0f, 0f, 0f);
            Overrides["Right_sup_middle_00"]       = new Vector3(0f, 0f, 32.1f);
            Overrides["Right_sup_middle_00_palm"]  = new Vector3(0f, 0f, 28.8f);
            Overrides["RightHandMiddle1"]          = new Vector3(0f, 0f, 57.7f);
            Overrides["Right_sup_middle_01_under"] = new Vector3(0f, 0f, 5.7f);
            Overrides["RightHandMiddle2"]          = new Vector3(0f, 0f, 85f);
            Overrides["Right_sup_middle_02"]       = new Vector3(0f, 0f, 317.5f);
            Overrides["Right_sup_middle_02_under"] = new Vector3(0f, 0f, 5.1f);
            Overrides["RightHandMiddle3"]          = new Vector3(0f, 0f, 77f);
            Overrides["Right_sup_middle_03"]       = new Vector3(0f, 0f, 321.5f);
            Overrides["RightHandMiddle4"]          = new Vector3(0f, 0f, 0f);
            Overrides["RightHandPinky0"]           = new Vector3(0f, 0f, 0f);
            Overrides["Right_sup_pinky_00"]        = new Vector3(0f, 0f, 45f);
            Overrides["Right_sup_pinky_00_palm"]   = new Vector3(0f, 0f, 45f);
            Overrides["RightHandPinky1"]           = new Vector3(0.2f, 353.1f, 92f);
            Overrides["Right_sup_pinky_01_under"]  = new Vector3(0f, 0f, 5.6f);
            Overrides["RightHandPinky2"]           = new Vector3(0f, 0f, 84f);
            Overrides["Right_sup_pinky_02"]        = new Vector3(0f, 0f, 318f);
            Overrides["Right_sup_pinky_02_under"]  = new Vector3(0f, 0f, 5.2f);
            Overrides["RightHandPinky3"]           = new Vector3(0f, 0f, 78f);
            Overrides["Right_sup_pinky_03"]        = new Vector3(0f, 0f, 321f);
            Overrides["RightHandPinky4"]           = new Vector3(0f, 0f, 0f);
            Overrides["RightHandRing0"]            = new Vector3(0f, 0f, 0f);
            Overrides["Right_sup_ring_00"]         = new Vector3(0f, 0f, 33f);
            Overrides["Right_sup_ring_00_palm"]    = new Vector3(0f, 0f, 33f);
            Overrides["RightHandRing1"]            = new Vector3(358.6f, 355.2f, 66.1f);
            Overrides["Right_sup_ring_01_under"]   = new Vector3(0f, 0f, 5.5f);
            Overrides["RightHandRing2"]            = new Vector3(0f, 0f, 83f);
            Overrides["Right_sup_ring_02"]         = new Vector3(0f, 0f, 318.5f);
            Overrides["Right_sup_ring_02_under"]   = new Vector3(0f, 0f, 5.1f);
            Overrides["RightHandRing3"]            = new Vector3(0f, 0f, 77f);
            Overrides["Right_sup_ring_03"]         = new Vector3(0f, 0f, 321.5f);
            Overrides["RightHandRing4"]            = new Vector3(0f, 0f, 0f);
            Overrides["RightHandThumb1"]           = new Vector3(27.9f, 75.4f, 33.2f);
            Overrides["RightHandThumb2"]           = new Vector3(0f, 0f, 15.8f);
            Overrides["Right_sup_thumb_01"]        = new Vector3(0f, 0f, 352.1f);
            Overrides["Right_sup_thumb_01_under"]  = new Vector3(0f, 0f, 1.2f);
            Overrides["RightHandThumb3"]           = new Vector3(0f, 0f, 17.9f);
            Overrides["Right_sup_thumb_02"]        = new Vector3(0f, 0f, 351f);
            Overrides["RightHandThumb4"]           = new Vector3(0f, 0f, 0f);
            // These names resolve only if such objects exist under baseRigFP. A zero value aligns
            // them with their parent.
            Overrides["necroKnifePrefab(Clone)"]   = new Vector3(0f, 0f, 0f);
            Overrides["boneShiv_LOD0"]             = new Vector3(0f, 0f, 0f);
            Overrides["boneShiv_LOD1"]             = new Vector3(0f, 0f, 0f);
            Overrides["boneShiv_LOD2"]             = new Vector3(0f, 0f, 0f);
            // The forearm roll bones ramp up in 3.5° steps, from 3.5° to 14°.
            Overrides["RightForeArmRoll1"]         = new Vector3(3.5f, 0f, 0f);
            Overrides["RightForeArmRoll2"]         = new Vector3(7f, 0f, 0f);
            Overrides["RightForeArmRoll3"]         = new Vector3(10.5f, 0f, 0f);
            Overrides["RightForeArmRoll4"]         = new Vector3(14f, 0f, 0f);
            Overrides["Right_sup_wrist_00"]        = new Vector3(0f, 0f, 357.5f);
            Overrides["Right_sup_wrist_01"]        = new Vector3(0f, 347.6f, 0f);
            Overrides["Right_sup_wrist_02"]        = new Vector3(0f, 0f, 356.8f);
            Overrides["Right_sup_wrist_03"]        = new Vector3(0f, 347.6f, 0f);
            Overrides["LeftArm"]                   = new Vector3(329.6f, 42.5f, 8.5f);
            KnifeToLeft = true;
            Unfreeze();
            Enabled = true;
        }

        /// <summary>
        /// Uses invariant culture with at most one decimal, so 330.84 gives "330.8" and 2 gives
        /// "2".
        /// </summary>
        public static string F(float _v) { return _v.ToString("0.#", CultureInfo.InvariantCulture); }
        /// <summary>
        /// For example, (330.8, 34.9, 24.3) gives "330.8 34.9 24.3".
        /// </summary>
        public static string F(Vector3 _v) { return F(_v.x) + " " + F(_v.y) + " " + F(_v.z); }
    }

    public class HandPoseDriver : MonoBehaviour
    {
        /// <summary>
        /// Runs once per frame after Unity's animation update, so the writes here override the
        /// animated pose. HandHolds.Update runs before HandPose.Apply, and the other systems follow
        /// in the order listed.
        /// </summary>
        void LateUpdate()
        {
            HandHolds.Update();
            HandPose.Apply();
            HeldTweak.Apply();
            NecroView.Update();
            NecroBody.LateUpdate();
            ThreadKnifeBody.LateUpdate();
        }
    }
}
