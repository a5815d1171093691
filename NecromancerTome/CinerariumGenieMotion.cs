/*
 * Moves, poses and dresses one spirit body under its parent transform, with a console command that
 * tunes and prints the shared settings. Each frame, Update runs throttled checks (material repair
 * every 5 s, sleep every 0.5 s), applies visibility, then lets digging take over; otherwise it
 * replays the current tour or falls back to idle turning and bobbing. Visit fills _stops, and
 * Update walks them against _tourTime every frame. Dive, Bury and Rise set _digMode, which
 * DigUpdate advances. SetStuck, Wear and CheckShaders share _glowing, which holds the materials to
 * put back when the Stuck look is removed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NecromancerTome
{
    /// <summary>
    /// The spirit's body: where it is, where it flies, how it looks.
    /// Speeds and times are static fields so the console (`necrogenie ...`)
    /// and the rest of the mod can tune them.
    /// </summary>
    [UnityEngine.Scripting.PreserveAttribute]
    public class CinerariumGenieMotion : MonoBehaviour
    {
        /// <summary>
        /// Flight times are Max(minimum seconds, distance / FlySpeed) in parent-local units, so a
        /// 10-unit leg at speed 4 takes 2.5 s, while a 2-unit leg is held to OutSeconds (1.3 s).
        /// </summary>
        public static float FlySpeed = 4f;
        public static float OutSeconds = 1.3f;
        /// <summary>
        /// Time spent hovering at each non-pass stop; the gesture weight rises and falls as a sine
        /// over this span.
        /// </summary>
        public static float WorkSeconds = 1.6f;
        public static float BackSeconds = 1.3f;
        /// <summary>
        /// Degrees the gesturing upper arms tilt forward in Pose, and the amplitude of the opposed
        /// elbow wave in Gesture.
        /// </summary>
        public static float GestureFwd = 55f;
        public static float GestureWave = 30f;
        /// <summary>
        /// Length of the sinking phase of Dive and also of the rising phase of Rise.
        /// </summary>
        public static float SinkSeconds = 2.5f;

        /// <summary>
        /// One block shared by every instance; SetFade refills it from each renderer before
        /// changing it, so nothing carries over between renderers.
        /// </summary>
        private static readonly MaterialPropertyBlock _fadeBlock = new MaterialPropertyBlock();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Static, so the bone report is written once per process, not once per spirit.
        /// </summary>
        private static bool _armLogged;

        /// <summary>
        /// One leg of a tour. Hover and Look are in the parent's local space. Fly is the duration
        /// of the flight that ends at Hover. Pass stops are flown through with no work time and no
        /// gesture.
        /// </summary>
        private struct Stop
        {
            public Vector3 Hover;
            public Vector3 Look;
            public float Fly;
            public bool Pass;
        }

        //  ForwardOverride: replaces the shared forward shift for this one spirit
        //  when it is not NaN.
        public float ForwardOverride = float.NaN;

        /// <summary>
        /// Drop adds height to the home, hover and dig positions of non-Small spirits. Small
        /// switches to the logistics home and exit-point routing. Wall picks the wall home and
        /// rules out the back exit.
        /// </summary>
        public float Drop;
        public bool Small;
        public bool Wall;

        private readonly List<Stop> _stops = new List<Stop>();
        /// <summary>
        /// Any negative value means idle; Visit sets it to 0, and Update advances it and resets it
        /// to -1 at the end.
        /// </summary>
        private float _tourTime = -1f;                                 // >=0 : flight (or work) is running

        // The glowing materials of each renderer, kept while the Stuck look
        // is worn so they can be put back.
        private readonly Dictionary<Renderer, Material[]> _glowing = new Dictionary<Renderer, Material[]>();

        /// <summary>
        /// Yaw in degrees about local Y. It is written to localRotation in every moving branch.
        /// Face steers it toward a direction, and idle frames add TurnSpeed.
        /// </summary>
        private float _yaw;
        /// <summary>
        /// A random offset so that spirits do not bob in step.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Duration of the final leg from the last stop back to Home, computed by Visit.
        /// </summary>
        private float _backFly;
        /// <summary>
        /// Lets Gesture(0) restore the rest pose once after a gesture, instead of on every frame.
        /// </summary>
        private bool _gesturing;
        private bool _stuck;
        /// <summary>
        /// Order: left upper arm, forearm, hand, then the same for the right, so Pose reads side *
        /// 3 + n. Entries stay null for bones not found.
        /// </summary>
        private Transform[] _arm;
        private Quaternion[] _armRest;
        /// <summary>
        /// Time.time deadlines for the throttled sleep and shader checks in Update.
        /// </summary>
        private float _nextSleepCheck;
        private bool _asleep;
        /// <summary>
        /// The last visibility state pushed to the renderers, so the enable loop runs only when
        /// visibility changes.
        /// </summary>
        private bool _hiddenApplied;
        private float _nextShaderCheck;
        private Renderer[] _renderers;

        // 0 = not digging, 1 = diving down, 2 = under the ground, 3 = rising back.
        private int _digMode;
        /// <summary>
        /// Seconds into the current dive or rise phase; it is reset to 0 when either starts.
        /// </summary>
        private float _digTime;
        /// <summary>
        /// _digFrom is where the dive started; _digHover is the point above the dig spot; _digDepth
        /// is how far below _digHover the spirit rests.
        /// </summary>
        private Vector3 _digFrom;
        private Vector3 _digHover;
        private float _digDepth;
        /// <summary>
        /// Renderers cached on the first fade. _fade is the last applied fade, and 1 means no
        /// override is set.
        /// </summary>
        private List<Renderer> _fadeRenderers;
        private float _fade = 1f;

        public bool Flying
        {
            get { return _tourTime >= 0f; }
        }

        public bool Digging
        {
            get { return _digMode != 0; }
        }

        /// <summary>
        /// Only the buried state hides the renderers; while diving or rising the body stays visible
        /// and is faded instead.
        /// </summary>
        private bool DigHidden
        {
            get { return _digMode == 2; }
        }

        /// <summary>Puts the arms back into the model's rest pose.</summary>
        public void Pose()
        {
            // Weight 0 makes the private overload restore the rest rotations and stop.
            Pose(0f, CinerariumGenie.Elbow, CinerariumGenie.Elbow);
        }

        private void Pose(float weight, float elbowLeft, float elbowRight)
        {
            // Bones are looked up once, on the first call, by name suffix, so prefixed rig names
            // still match. The first matching bone wins, and its local rotation at that moment
            // becomes the rest pose.
            if (_arm == null)
            {
                string[] names = { "LeftArm", "LeftForeArm", "LeftHand", "RightArm", "RightForeArm", "RightHand" };
                _arm = new Transform[names.Length];
                _armRest = new Quaternion[names.Length];
                foreach (Transform bone in GetComponentsInChildren<Transform>(true))
                {
                    for (int i = 0; i < names.Length; i++)
                    {
                        if (_arm[i] == null && bone.name.EndsWith(names[i]))
                        {
                            _arm[i] = bone;
                            _armRest[i] = bone.localRotation;
                        }
                    }
                }
                // Logs which of the six bones were found, once per process, to diagnose models
                // whose names do not match.
                if (!_armLogged)
                {
                    _armLogged = true;
                    StringBuilder found = new StringBuilder();
                    for (int i = 0; i < names.Length; i++)
                    {
                        found.Append(names[i]).Append('=').Append(_arm[i] != null ? "ok" : "НЕТ").Append(' ');
                    }
                    Debug.Log("[NecromancerTome] CinerariumGenie: кости рук " + found);
                }
            }
            // Resetting to rest first keeps the world-space rotations below from adding up over
            // frames.
            for (int i = 0; i < _arm.Length; i++)
            {
                if (_arm[i] != null) _arm[i].localRotation = _armRest[i];
            }
            if (weight <= 0f) return;

            for (int side = 0; side < 2; side++)
            {
                Transform upper = _arm[side * 3];
                Transform fore = _arm[side * 3 + 1];
                Transform hand = _arm[side * 3 + 2];
                // A side is skipped entirely if any of its three bones is missing.
                if (upper == null || fore == null || hand == null) continue;

                // The side of the body the upper arm lies on, in the spirit's local X, mirrors the
                // sideways swing for each arm.
                float sign = Mathf.Sign(transform.InverseTransformPoint(upper.position).x);
                float outAngle = CinerariumGenie.ArmOut * Mathf.Deg2Rad;
                float fwdAngle = GestureFwd * Mathf.Deg2Rad;
                // Target upper-arm direction in spirit space: out from vertical by ArmOut and
                // forward by GestureFwd. With ArmOut 0 and GestureFwd 55 it is about (0, -0.57,
                // 0.82), which is down and forward.
                Vector3 upperDir = new Vector3(sign * Mathf.Sin(outAngle), -Mathf.Cos(outAngle) * Mathf.Cos(fwdAngle), Mathf.Sin(fwdAngle)).normalized;
                // The forearm direction is the upper-arm direction bent toward local forward by
                // the elbow angle. A magnitude delta of 0 keeps it a unit vector.
                Vector3 foreDir = Vector3.RotateTowards(upperDir, Vector3.forward, (side == 0 ? elbowLeft : elbowRight) * Mathf.Deg2Rad, 0f);
                // Each rotation turns the bone's current direction (toward its child joint) onto
                // the target. It is blended from identity by weight and applied in world space.
                // The upper arm is set first, so the forearm line reads joint positions that
                // already include it.
                upper.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(fore.position - upper.position, transform.TransformDirection(upperDir)), weight) * upper.rotation;
                fore.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(hand.position - fore.position, transform.TransformDirection(foreDir)), weight) * fore.rotation;
            }
        }

        /// <summary>
        /// Starts a tour over the given stops and back home. Returns the time
        /// until the last stop's work is half done (0 when there is nowhere to go).
        /// </summary>
        public float Visit(List<(Vector3 Ore, Vector3 Look, bool Work)> list)
        {
            // Stops are stored in parent-local space, so a parent is required. On this early
            // return the previous tour is left untouched.
            if (transform.parent == null || list == null || list.Count == 0) return 0f;
            _stops.Clear();
            // Home is computed with the current yaw. Update recomputes Home each frame, so the
            // return leg aims at wherever Home is then.
            Vector3 home = Home();
            Vector3 last = home;
            float chain = 0f;
            Vector3 exit = home;

            // Small spirits first slip out through the exit point: a 0.35 s pass stop that faces
            // away from home.
            if (Small)
            {
                exit = ExitPoint(home, transform.parent.InverseTransformPoint(list[0].Ore) - home);
                _stops.Add(new Stop { Hover = exit, Look = exit + (exit - home), Fly = 0.35f, Pass = true });
                chain += 0.35f;
                last = exit;
            }
            for (int i = 0; i < list.Count; i++)
            {
                Vector3 ore = list[i].Ore;
                Vector3 look = list[i].Look;
                bool work = list[i].Work;
                // Work stops hover lower than non-work stops. Both kinds are full stops with work
                // time and gesture, since Pass is left false.
                float above = Small ? (work ? 0.40f : 1.05f) : CinerariumGenie.OffsetY + Drop + (work ? 0.15f : 0.8f);
                // Example: a hover 2 units away gives Max(1.3, 0.5) = 1.3 s, and one 8 units away
                // gives 2 s.
                float moving = Mathf.Max(OutSeconds, Vector3.Distance(last, transform.parent.InverseTransformPoint(ore) + new Vector3(0f, above, 0f)) / FlySpeed);
                Stop s = new Stop
                {
                    Hover = transform.parent.InverseTransformPoint(ore) + new Vector3(0f, above, 0f),
                    Look = transform.parent.InverseTransformPoint(look),
                    Fly = moving
                };
                _stops.Add(s);
                // The running total covers the exit pass and each listed stop's flight plus work
                // time. It leaves out the return legs.
                chain += moving + WorkSeconds;
                last = s.Hover;
            }
            if (Small)
            {
                // Small spirits return to the exit point as a pass stop; _backFly then covers the
                // last 0.35 s from the exit point to home.
                _stops.Add(new Stop { Hover = exit, Look = home, Fly = Mathf.Max(BackSeconds, Vector3.Distance(last, exit) / FlySpeed), Pass = true });
                last = exit;
            }
            _backFly = Small ? 0.35f : Mathf.Max(BackSeconds, Vector3.Distance(last, home) / FlySpeed);
            _tourTime = 0f;
            // This points to the middle of the last work span. For example, one stop with a 1.3 s
            // flight gives 1.3 + 1.6 − 0.8 = 2.1 s. A Small spirit adds 0.35 s.
            return chain - WorkSeconds * 0.5f;
        }

        //  The side the spirit leaves through: the one nearest the direction of
        //  its first stop. A wall urn never leaves through the back.
        private Vector3 ExitPoint(Vector3 home, Vector3 dir)
        {
            // The side with the largest dot product against the horizontal direction wins. Ties
            // keep the earlier side in the list order, so a zero or vertical direction gives
            // forward.
            Vector3 best = Vector3.forward;
            float score = float.MinValue;
            Vector3[] sides = { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
            foreach (Vector3 candidate in sides)
            {
                if (Wall && candidate == Vector3.back) continue;
                float d = Vector3.Dot(candidate, new Vector3(dir.x, 0f, dir.z)); if (d > score) { score = d; best = candidate; }
            }
            return home + best * CinerariumGenie.LogistExit;
        }

        //  Where the spirit is at rest: over the urn, or on the logistics spot.
        private Vector3 Home()
        {
            if (Small)
            {
                return Wall ? CinerariumGenie.LogistWallHome : CinerariumGenie.LogistHome;
            }

            // NaN marks "no override", so any real value, including 0, replaces the shared forward
            // shift.
            float f = float.IsNaN(ForwardOverride) ? CinerariumGenie.Forward : ForwardOverride;
            // The forward shift is rotated by the current yaw, so the rest point turns with the
            // spirit's facing while idle yaw grows.
            return new Vector3(0f, CinerariumGenie.OffsetY + Drop, 0f) + Quaternion.Euler(0f, _yaw, 0f) * new Vector3(0f, 0f, f);
        }

        private void Face(Vector3 dir)
        {
            // Directions whose horizontal length is under 0.1 are ignored, so straight up or down
            // moves do not spin the spirit. Turning is limited to 300 degrees per second.
            if (dir.x * dir.x + dir.z * dir.z > 0.01f)
            {
                _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 300f * Time.deltaTime) % 360f;
            }
        }

        private void Gesture(float weight)
        {
            if (weight > 0f)
            {
                // The wave runs at 1.5 cycles per second of tour time. The two elbows get opposite
                // signs, and both are bent 15 degrees past the base Elbow.
                float wave = Mathf.Sin(_tourTime * Mathf.PI * 2f * 1.5f) * GestureWave;
                Pose(weight, CinerariumGenie.Elbow + 15f + wave, CinerariumGenie.Elbow + 15f - wave);
                _gesturing = true;
                return;
            }
            if (_gesturing)
            {
                Pose();
                _gesturing = false;
            }
        }

        /// <summary>Switches the body between its glowing look and the Stuck look.</summary>
        public void SetStuck(bool on)
        {
            // Repeated calls with the same state do nothing.
            if (_stuck == on) return;
            _stuck = on;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // Eye renderers keep their own materials in both looks.
                if (r.name.Contains("eye")) continue;
                // The first time a renderer is seen, its current materials are recorded as the
                // glowing set. Switching back later restores exactly that recorded set.
                if (!_glowing.ContainsKey(r)) _glowing[r] = r.sharedMaterials;
                Material[] glow = _glowing[r];
                if (on)
                {
                    Material[] stuck = new Material[glow.Length];
                    for (int i = 0; i < glow.Length; i++)
                    {
                        // Stuck materials are built from the Source of each glowing material.
                        stuck[i] = CinerariumGenie.Stuck(CinerariumGenie.Source(glow[i]));
                    }
                    r.sharedMaterials = stuck;
                }
                else
                {
                    r.sharedMaterials = glow;
                }
            }
        }

        /// <summary>
        /// Live is the registry whose Count the console reports. Random phase and yaw keep spirits
        /// out of step with each other.
        /// </summary>
        private void OnEnable()
        {
            CinerariumGenie.Live.Add(this);
            _phase = Random.value * 10f;
            _yaw = Random.value * 360f;
        }

        private void OnDisable()
        {
            CinerariumGenie.Live.Remove(this);
        }

        //  Replaces materials whose textures died; stops at the first one that
        //  cannot be repaired yet.
        private void CheckShaders()
        {
            // Renderers are cached on the first check, so renderers added under the spirit later
            // are not inspected.
            if (_renderers == null) _renderers = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in _renderers)
            {
                if (r == null || r.name.Contains("eye")) continue;
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!CinerariumGenie.Broken(mats[i])) continue;
                    Material repaired;
                    // A failed repair ends the whole check. This renderer's partly fixed array is
                    // not assigned, and the remaining renderers wait for the next check five
                    // seconds later.
                    if (!CinerariumGenie.Repair(mats[i], _stuck, out repaired)) return;
                    mats[i] = repaired;
                    changed = true;
                }
                if (changed)
                {
                    r.sharedMaterials = mats;
                    // The stored glowing materials may point at the old broken ones. While glowing
                    // they are dropped and SetStuck reads them again from the renderers; while
                    // stuck the renderer wears stuck materials, so its glowing set is rebuilt from
                    // their sources instead.
                    if (!_stuck) _glowing.Clear();
                    else
                    {
                        // The glowing set is rebuilt as Ghost of each material's Source.
                        Material[] glow = new Material[mats.Length];
                        for (int j = 0; j < mats.Length; j++) glow[j] = CinerariumGenie.Ghost(CinerariumGenie.Source(mats[j]));
                        _glowing[r] = glow;
                    }
                }
            }
        }

        /// <summary>Dresses the spirit in fresh materials, keyed by renderer name.</summary>
        public void Wear(Dictionary<string, Material[]> fresh)
        {
            // Wear starts a new _glowing record. While glowing, renderers simply wear the glow
            // materials; while stuck, they wear Stuck versions and the glow set is stored for
            // SetStuck. Renderers whose names are missing from the dictionary keep their
            // materials.
            _glowing.Clear();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                Material[] source;
                if (!fresh.TryGetValue(r.name, out source)) continue;
                bool eye = r.name.Contains("eye");
                Material[] glow = new Material[source.Length];
                for (int i = 0; i < source.Length; i++)
                {
                    glow[i] = eye ? CinerariumGenie.Eye(source[i]) : CinerariumGenie.Ghost(source[i]);
                }
                Material[] worn = glow;
                if (_stuck)
                {
                    worn = new Material[source.Length];
                    for (int i = 0; i < source.Length; i++)
                    {
                        worn[i] = eye ? CinerariumGenie.Eye(source[i]) : CinerariumGenie.Stuck(source[i]);
                    }
                    _glowing[r] = glow;
                }
                r.sharedMaterials = worn;
            }
        }

        private void Update()
        {
            // The 5 s shader check and the 0.5 s sleep check are throttled separately through
            // their own deadlines.
            if (Time.time >= _nextShaderCheck)
            {
                _nextShaderCheck = Time.time + 5f;
                CheckShaders();
            }
            if (Time.time >= _nextSleepCheck)
            {
                _nextSleepCheck = Time.time + 0.5f;
                bool sleep = CinerariumGenie.PlayerFar(transform.position) || !CinerariumLoad.Animated(this);
                // When the spirit falls asleep, any tour is dropped, the arms rest, and it snaps
                // home. A digging spirit is left for DigUpdate instead.
                if (sleep && !_asleep && !Digging)
                {
                    _tourTime = -1f;
                    Gesture(0f);
                    transform.localPosition = Home();
                }
                _asleep = sleep;
            }

            // Hidden when the global switch is on, when a Small spirit is not on a tour, or when
            // buried.
            bool visible = !CinerariumGenie.Hidden && (!Small || _tourTime >= 0f) && !DigHidden;
            if (_hiddenApplied != !visible)
            {
                _hiddenApplied = !visible;
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = visible;
                }
            }

            // Digging takes priority over tours and idle; DigUpdate handles sleep itself and
            // returns false once the dig ends.
            if (DigUpdate(_asleep)) return;
            // A stuck or sleeping spirit keeps its last position and rotation.
            if (_stuck || _asleep) return;

            // Computed up front but used only by the idle branch at the end.
            float turned = _yaw + CinerariumGenie.TurnSpeed * Time.deltaTime;
            Vector3 home = Home();
            if (_tourTime >= 0f && _stops.Count > 0)
            {
                _tourTime += Time.deltaTime;
                float start = 0f;
                Vector3 from = home;
                // Walks the stops from zero on every frame, adding each flight and then, unless
                // the stop is a pass, its work time. The first span that still contains _tourTime decides
                // the pose, so the stops must stay in order and _tourTime only grows.
                foreach (Stop s in _stops)
                {
                    if (_tourTime < start + s.Fly)
                    {
                        // SmoothStep eases the start and the end. At a quarter of the flight the
                        // spirit is about 16% of the way along.
                        transform.localPosition = Vector3.Lerp(from, s.Hover, Mathf.SmoothStep(0f, 1f, (_tourTime - start) / s.Fly));
                        Face(s.Hover - from);
                        Gesture(0f);
                        transform.localRotation = Quaternion.Euler(0f, _yaw, 0f);
                        return;
                    }
                    start += s.Fly;
                    if (!s.Pass && _tourTime < start + WorkSeconds)
                    {
                        transform.localPosition = s.Hover;
                        Face(s.Look - s.Hover);
                        Gesture(Mathf.Sin((_tourTime - start) / WorkSeconds * Mathf.PI));
                        transform.localRotation = Quaternion.Euler(0f, _yaw, 0f);
                        return;
                    }
                    if (!s.Pass) start += WorkSeconds;
                    from = s.Hover;
                }
                // The final leg back to Home, using the duration stored by Visit.
                if (_tourTime < start + _backFly)
                {
                    transform.localPosition = Vector3.Lerp(from, home, Mathf.SmoothStep(0f, 1f, (_tourTime - start) / _backFly));
                    Face(home - from);
                    Gesture(0f);
                    transform.localRotation = Quaternion.Euler(0f, _yaw, 0f);
                    return;
                }
                // The tour is over; this same frame falls through to the idle placement.
                _tourTime = -1f;
                Gesture(0f);
            }

            // Small spirits sit exactly at home with no turning or bobbing, and they are hidden
            // there anyway.
            if (Small)
            {
                transform.localPosition = home;
                return;
            }
            _yaw = turned % 360f;
            // A period of 0.01 s or less disables bobbing, which also avoids dividing by zero.
            float bob = CinerariumGenie.BobPeriod > 0.01f
                ? Mathf.Sin((Time.time + _phase) * Mathf.PI * 2f / CinerariumGenie.BobPeriod) * CinerariumGenie.BobHeight
                : 0f;
            transform.localPosition = home + new Vector3(0f, bob, 0f);
            transform.localRotation = Quaternion.Euler(0f, _yaw, 0f);
        }

        /// <summary>Flies to the spot and sinks into the ground there.</summary>
        public void Dive(Vector3 stand, int depth)
        {
            // Dive cancels any running tour and stops the gesture before the dive starts.
            if (transform.parent == null) return;
            _tourTime = -1f;
            Gesture(0f);
            _digFrom = transform.localPosition;
            _digHover = DigHover(stand);
            // The integer depth becomes a distance below the hover point, in parent-local units.
            _digDepth = depth;
            _digMode = 1;
            _digTime = 0f;
        }

        /// <summary>Places the spirit under the ground at once.</summary>
        public void Bury(Vector3 stand, int depth)
        {
            // Bury jumps straight to the buried state without a flight or a fade; DigHidden hides
            // the body.
            if (transform.parent == null) return;
            _digHover = DigHover(stand);
            _digDepth = depth;
            _digMode = 2;
            transform.localPosition = _digHover + Vector3.down * _digDepth;
        }

        /// <summary>Rises out of the ground and flies home; returns how long that takes.</summary>
        public float Rise()
        {
            // Returns 0 when not digging. Otherwise it returns the rise time plus the flight home,
            // using Home at the time of the call.
            if (_digMode == 0) return 0f;
            _digMode = 3;
            _digTime = 0f;
            return SinkSeconds + Mathf.Max(BackSeconds, Vector3.Distance(_digHover, Home()) / FlySpeed);
        }

        private Vector3 DigHover(Vector3 stand)
        {
            // The same height formula as a non-Small work stop, with Drop included, even for Small
            // spirits.
            return transform.parent.InverseTransformPoint(stand) + new Vector3(0f, CinerariumGenie.OffsetY + Drop + 0.15f, 0f);
        }

        private bool DigUpdate(bool asleep)
        {
            if (_digMode == 0) return false;
            // While asleep, a dive jumps straight to buried, a buried spirit stays put, and a rise
            // finishes at once at Home with full fade.
            if (asleep)
            {
                if (_digMode == 1)
                {
                    _digMode = 2;
                }
                else if (_digMode == 3)
                {
                    _digMode = 0;
                    SetFade(1f);
                    transform.localPosition = Home();
                    return false;
                }
                return true;
            }

            _digTime += Time.deltaTime;
            Vector3 under = _digHover + Vector3.down * _digDepth;
            // Recomputed every frame from the stored points, so it matches the flight time used
            // when the dive started.
            float outFly = Mathf.Max(OutSeconds, Vector3.Distance(_digFrom, _digHover) / FlySpeed);
            if (_digMode == 1)
            {
                if (_digTime < outFly)
                {
                    transform.localPosition = Vector3.Lerp(_digFrom, _digHover, Mathf.SmoothStep(0f, 1f, _digTime / outFly));
                    Face(_digHover - _digFrom);
                    SetFade(1f);
                }
                else if (_digTime < outFly + SinkSeconds)
                {
                    float k = (_digTime - outFly) / SinkSeconds;
                    transform.localPosition = Vector3.Lerp(_digHover, under, Mathf.SmoothStep(0f, 1f, k));
                    // Fades from fully visible to dark over the sink; SetFade turns the eyes off
                    // past the halfway point.
                    SetFade(1f - k);
                }
                else
                {
                    _digMode = 2;
                    transform.localPosition = under;
                }
            }
            else if (_digMode == 2)
            {
                transform.localPosition = under;
            }
            else
            {
                Vector3 home = Home();
                float backFly = Mathf.Max(BackSeconds, Vector3.Distance(_digHover, home) / FlySpeed);
                if (_digTime < SinkSeconds)
                {
                    float k = _digTime / SinkSeconds;
                    transform.localPosition = Vector3.Lerp(under, _digHover, Mathf.SmoothStep(0f, 1f, k));
                    SetFade(k);
                }
                else if (_digTime < SinkSeconds + backFly)
                {
                    SetFade(1f);
                    transform.localPosition = Vector3.Lerp(_digHover, home, Mathf.SmoothStep(0f, 1f, (_digTime - SinkSeconds) / backFly));
                    Face(home - _digHover);
                }
                else
                {
                    // The dig is over. Returning false lets Update run its idle placement in this
                    // same frame.
                    _digMode = 0;
                    SetFade(1f);
                    return false;
                }
            }
            transform.localRotation = Quaternion.Euler(0f, _yaw, 0f);
            return true;
        }

        //  Dims the body by scaling its colour and emission; the eyes switch off
        //  below half. 1 drops the override.
        private void SetFade(float k)
        {
            k = Mathf.Clamp01(k);
            // Changes under 0.01 are skipped, but a final 1 is always applied after any fade below
            // 1. For example, going from 0.995 to 1 still clears the override.
            if (Mathf.Abs(k - _fade) < 0.01f && (k < 1f || _fade >= 1f)) return;
            _fade = k;
            if (_fadeRenderers == null) _fadeRenderers = new List<Renderer>(GetComponentsInChildren<Renderer>(true));
            foreach (Renderer r in _fadeRenderers)
            {
                if (r == null) continue;
                if (r.name.Contains("eye"))
                {
                    // Eyes are switched off rather than dimmed once the fade drops below 0.5.
                    r.forceRenderingOff = k < 0.5f;
                }
                else if (k >= 1f)
                {
                    // Clearing the block returns the renderer to its materials' own colours.
                    r.SetPropertyBlock(null);
                }
                else
                {
                    // Base colours are read from the first shared material only, and the block
                    // applies to the whole renderer.
                    Material mat = r.sharedMaterial;
                    if (mat == null) continue;
                    // The block is loaded from the renderer first, so any other overrides on it
                    // are kept.
                    r.GetPropertyBlock(_fadeBlock);
                    if (mat.HasProperty(ColorId)) _fadeBlock.SetColor(ColorId, mat.GetColor(ColorId) * k);
                    if (mat.HasProperty(EmissionId)) _fadeBlock.SetColor(EmissionId, mat.GetColor(EmissionId) * k);
                    r.SetPropertyBlock(_fadeBlock);
                }
            }
        }
    }

    /// <summary>
    /// A console command, run on the client and not in the main menu. It edits the shared settings
    /// on CinerariumGenie and then prints them.
    /// </summary>
    [UnityEngine.Scripting.PreserveAttribute]
    public class ConsoleCmdNecroGenie : ConsoleCmdAbstract
    {
        public override bool IsExecuteOnClient { get { return true; } }

        public override bool AllowedInMainMenu { get { return false; } }

        public override string[] getCommands()
        {
            return new[] { "necrogenie" };
        }

        public override string getDescription()
        {
            return "Necromancer's Tome: tune the cinerarium spirit (height over the urn, turning, bobbing, transparency).";
        }

        public override string getHelp()
        {
            return "necrogenie              - show the current values and how many spirits are on screen\n" +
                   "necrogenie y <m>        - model root height above the urn block's bottom (tail tip is 0.47 m above the root)\n" +
                   "necrogenie fwd <m>      - shift along the spirit's own forward (keeps the curled tail inside the neck)\n" +
                   "necrogenie turn <deg/s> - idle turning speed\n" +
                   "necrogenie bob <m> <s>  - bobbing height and period\n" +
                   "necrogenie alpha <0-1>  - body brightness (the body adds light, it is not alpha-blended)\n" +
                   "necrogenie glow <0-1>   - body's own glow (visible at night)\n" +
                   "necrogenie tint <r> <g> <b> - body colour\n" +
                   "necrogenie arms <out> [elbow] - gesture arms, degrees: upper arm from vertical sideways, elbow bend (rest pose 'attention' is the model's own)\n" +
                   "necrogenie solid <0|1>  - TEMPORARY: opaque body (1) to see the pose, or the ghostly glow (0)\n" +
                   "necrogenie sleep <m>    - spirits and threads freeze when the player is farther (work goes on)\n" +
                   "necrogenie reload <0|1> - auto-reload the spirit model when its textures die, pink spirit fix (default 1)\n" +
                   "necrogenie owntex <0|1> - spirit textures are own copies the bundle cannot unload, pink spirit fix (default 1)\n" +
                   "necrogenie repair      - reload the spirit model right now and re-dress all spirits\n" +
                   "necrogenie hide|show    - hide all spirits (weak PCs, video), work goes on";
        }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            var output = SdtdConsole.Instance;
            // The single words hide and show set the global switch and then fall through to the
            // status print; repair reloads and returns early.
            if (_params.Count == 1 && (_params[0] == "hide" || _params[0] == "show" || _params[0] == "repair"))
            {
                if (_params[0] == "repair")
                {
                    // Reload the spirit model and re-dress every spirit.
                    CinerariumGenie.ForceReload();
                    output.Output("necrogenie: модель духа перезагружена из бандла, духи переодеты");
                    return;
                }
                CinerariumGenie.Hidden = _params[0] == "hide";
            }
            // Value commands need a number second, parsed with the invariant culture. Without one
            // nothing changes and only the status is printed.
            if (_params.Count >= 2 && float.TryParse(_params[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            {
                switch (_params[0].ToLowerInvariant())
                {
                    case "y":     CinerariumGenie.OffsetY = v; break;
                    case "fwd": CinerariumGenie.Forward = v; break;
                    case "turn":  CinerariumGenie.TurnSpeed = v; break;
                    case "bob":
                        CinerariumGenie.BobHeight = v;
                        // The bob period is optional, so a call without it keeps the current
                        // period.
                        if (_params.Count >= 3 && float.TryParse(_params[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float per))
                        {
                            CinerariumGenie.BobPeriod = per;
                        }
                        break;
                    // Look settings are clamped and re-applied to existing spirits through
                    // ApplyLook.
                    case "glow":  CinerariumGenie.Glow = Mathf.Clamp01(v); CinerariumGenie.ApplyLook(); break;
                    //  <out> = angle of the upper arms from vertical towards the side,
                    //  [elbow] = elbow bend. The rest pose 'attention' comes from the model.
                    case "arms": CinerariumGenie.ArmOut = v; if (_params.Count >= 3 && float.TryParse(_params[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float elb)) CinerariumGenie.Elbow = elb; break;
                    case "tint":
                        // Tint changes only when all three numbers parse; otherwise it is left as
                        // it was.
                        if (_params.Count >= 4 &&
                            float.TryParse(_params[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float tg) &&
                            float.TryParse(_params[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float tb))
                        {
                            CinerariumGenie.Tint = new Color(v, tg, tb, 1f);
                            CinerariumGenie.ApplyLook();
                        }
                        break;
                    case "alpha": CinerariumGenie.Alpha = Mathf.Clamp01(v); CinerariumGenie.ApplyLook(); break;
                    // Distances under 5 m are raised to 5.
                    case "sleep": CinerariumGenie.SleepDistance = Mathf.Max(5f, v); break;
                    // Any nonzero number means on.
                    case "solid": CinerariumGenie.Solid = v != 0f; CinerariumGenie.ApplyLook(); break;
                    case "reload": CinerariumGenie.ReloadBroken = v != 0f; break;
                    case "owntex": CinerariumGenie.OwnTex = v != 0f; break;
                    default: output.Output("necrogenie: unknown '" + _params[0] + "' - see 'help necrogenie'"); return;
                }
            }
            // Printed after every command except repair and an unknown name.
            output.Output("necrogenie: y " + CinerariumGenie.OffsetY.ToString("F2") + ", fwd " + CinerariumGenie.Forward.ToString("F2") +
                ", turn " + CinerariumGenie.TurnSpeed.ToString("F1") + ", bob " + CinerariumGenie.BobHeight.ToString("F2") + " / " + CinerariumGenie.BobPeriod.ToString("F1") + " s, alpha " + CinerariumGenie.Alpha.ToString("F2") + ", glow " + CinerariumGenie.Glow.ToString("F2") + ", tint " + CinerariumGenie.Tint.r.ToString("F2") + " " + CinerariumGenie.Tint.g.ToString("F2") + " " + CinerariumGenie.Tint.b.ToString("F2") +
                ", arms " + CinerariumGenie.ArmOut.ToString("F0") + " " + CinerariumGenie.Elbow.ToString("F0") + ", sleep " + CinerariumGenie.SleepDistance.ToString("F0") + " m" + (CinerariumGenie.Hidden ? ", HIDDEN" : "") + (CinerariumGenie.ReloadBroken ? "" : ", reload OFF") + (CinerariumGenie.OwnTex ? "" : ", owntex OFF") + "; spirits on screen: " + CinerariumGenie.Live.Count);
        }
    }
}
