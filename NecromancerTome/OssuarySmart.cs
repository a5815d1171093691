/*
 * Renders the player's hands from outside through an extra camera, adds two game patches, and
 * drives the glow of ossuary blocks. NecroView keeps all camera state in static fields: Start
 * builds or reuses the camera and anchors a point between the hands in head space, each Update
 * call then places the camera in orbit or in free flight, and Stop destroys it. The console
 * command and the movement patch only read and set that state. A message-box patch plays a video
 * before one note opens. OssuaryVisual polls its block's collector twice a second and calls
 * OssuaryGlow to switch emission and child objects.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;

namespace NecromancerTome;

/// <summary>
/// On gates Update and Free picks free flight over orbit; Yaw and Pitch are degrees and Dist is
/// units from the anchor, and the console command may change them between frames.
/// </summary>
public static class NecroView
{
    public static bool On;
    public static float Yaw;
    public static float Pitch;
    public static float Dist = 0.6f;

    /// <summary>
    /// The anchor is kept in the head's local space, so the orbit follows the head as it moves and
    /// turns.
    /// </summary>
    private static Vector3 _target;
    private static Camera _cam;
    private const float TurnSpeed = 60f;
    private const float ZoomSpeed = 0.4f;

    public static bool Mouse = true;
    public static float MouseSpeed = 3f;
    /// <summary>
    /// Body rotation and head local rotation captured at Start and written back each orbit frame
    /// while mouse orbiting, so the mouse turns the view instead of the character.
    /// </summary>
    private static Vector3 _lockRot;
    private static Quaternion _lockCam;
    /// <summary>
    /// Set by the first exception from reading the mouse axes; from then on both modes skip mouse
    /// input, and nothing in this class clears it.
    /// </summary>
    private static bool _mouseBroken;

    public static bool Free;
    /// <summary>
    /// Free-flight pose: world position plus yaw and pitch in degrees, seeded from the head camera
    /// in StartFree.
    /// </summary>
    private static Vector3 _freePos;
    private static float _freeYaw;
    private static float _freePitch;
    private const float FlySpeed = 1.5f;

    /// <summary>
    /// Reuses Start for camera setup and returns its message unchanged when that failed; otherwise
    /// it hides the HoldingItem layer from the extra camera and starts flight from the head's pose.
    /// </summary>
    public static string StartFree()
    {
        string res = Start(0f, 0f, 0.6f);

        Transform cam = HandPose.Camera();

        if (!On || cam == null)
        {
            return res;
        }
        Free = true;
        _cam.cullingMask &= ~(1 << LayerMask.NameToLayer("HoldingItem"));
        _freePos = cam.position;
        Vector3 e = cam.eulerAngles;
        _freeYaw = e.y;
        // eulerAngles reports pitch in 0..360, so e.g. 350 becomes -10 and the ±89 clamp in
        // UpdateFree works on a signed angle.
        _freePitch = e.x > 180f ? e.x - 360f : e.x;
        return "вне тела: WASD, мышь, пробел/Ctrl - выше/ниже, Shift - быстрее, End - вернуться";
    }

    private static void UpdateFree(float _dt)
    {
        PlayerMoveController mover = PlayerMoveController.Instance;
        // Uses the game's own look sensitivity when a move controller exists, otherwise 5 on both
        // axes.
        Vector2 sens = mover != null ? mover.mouseLookSensitivity : Vector2.one * 5f;

        if (!_mouseBroken)
        {
            try
            {
                _freeYaw += Input.GetAxis("Mouse X") * sens.x;
                _freePitch = Mathf.Clamp(_freePitch - Input.GetAxis("Mouse Y") * sens.y, -89f, 89f);
            }
            catch (Exception ex)
            {
                _mouseBroken = true;
                Debug.LogWarning("[NecromancerTome] necroview: мышь не читается (" + ex.Message + ")");
            }
        }
        Quaternion view = Quaternion.Euler(_freePitch, _freeYaw, 0f);
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W))
        {
            move += Vector3.forward;
        }
        if (Input.GetKey(KeyCode.S))
        {
            move += Vector3.back;
        }
        if (Input.GetKey(KeyCode.A))
        {
            move += Vector3.left;
        }
        if (Input.GetKey(KeyCode.D))
        {
            move += Vector3.right;
        }
        // WASD is rotated by the full view including pitch, so W flies where the camera looks;
        // Space and Ctrl or C then add world up and down without rotation.
        Vector3 dir = view * move;
        if (Input.GetKey(KeyCode.Space))
        {
            dir += Vector3.up;
        }
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C))
        {
            dir += Vector3.down;
        }
        // Shift multiplies speed by 4: 1.5 becomes 6 units per second.
        float speed = FlySpeed * (Input.GetKey(KeyCode.LeftShift) ? 4f : 1f);
        _freePos += dir * speed * _dt;
        _cam.transform.SetPositionAndRotation(_freePos, view);
    }

    /// <summary>
    /// Returns a status message and leaves On false when the head transform or the player's camera
    /// is missing.
    /// </summary>
    public static string Start(float _yaw, float _pitch, float _dist)
    {
        Transform head = HandPose.Camera();
        EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();

        if (head == null || player?.playerCamera == null)
        {
            return "нет камеры игрока";
        }
        Transform left = HandPose.Bone("LeftHand");
        Transform right = HandPose.Bone("RightHand");
        // Without both hand bones, the view falls back to a point 0.4 units in front
        // of the head.
        Vector3 center = left != null && right != null
            ? (left.position + right.position) * 0.5f
            : head.position + head.forward * 0.4f;

        // Stored relative to the head so each Update can rebuild the world point with
        // TransformPoint after the head has moved.
        _target = head.InverseTransformPoint(center);
        Yaw = _yaw;
        Pitch = _pitch;
        Dist = _dist;

        if (_cam == null)
        {
            GameObject go = new GameObject("NecroViewCam");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _cam = go.AddComponent<Camera>();
        }
        // Settings are copied from the player camera on every Start, so a reused camera also picks
        // up current settings.
        _cam.CopyFrom(player.playerCamera);

        // Depth goes halfway between the player camera and the next camera above it, so this view
        // draws over the player's; e.g. depths 0 and 2 give 1. With no camera above, it goes one
        // higher.
        float nextDepth = float.MaxValue;
        foreach (Camera c in Camera.allCameras)
        {
            if (c != _cam && c.depth > player.playerCamera.depth && c.depth < nextDepth)
            {
                nextDepth = c.depth;
            }
        }
        _cam.depth = nextDepth < float.MaxValue
            ? (player.playerCamera.depth + nextDepth) * 0.5f
            : player.playerCamera.depth + 1f;
        // The small near plane lets the camera sit close to the hands, since keypad zoom goes down
        // to 0.1.
        _cam.nearClipPlane = 0.01f;
        _cam.gameObject.SetActive(true);

        // Stop clears HoldStill again.
        HandPose.HoldStill = true;
        _lockRot = player.rotation;
        _lockCam = head.localRotation;
        On = true;
        // The orbit view is not free flight; StartFree sets Free again after this.
        Free = false;
        return "осмотр включён: вокруг " + Yaw + ", высота " + Pitch + ", расстояние " + Dist;
    }

    /// <summary>
    /// Can run when already off: the null check skips the destroy. The next Start then builds a new
    /// camera.
    /// </summary>
    public static void Stop()
    {
        On = false;
        Free = false;
        HandPose.HoldStill = false;
        if (_cam != null)
        {
            UnityEngine.Object.Destroy(_cam.gameObject);
            _cam = null;
        }
    }

    /// <summary>
    /// Does nothing until Start has set On; losing the head or the camera turns the view off.
    /// </summary>
    public static void Update()
    {
        if (!On)
        {
            return;
        }
        Transform head = HandPose.Camera();

        if (head == null || _cam == null)
        {
            Stop();
            return;
        }
        // Unscaled time keeps turning, zoom and flight moving while the game's time scale is
        // changed or zero.
        float dt = Time.unscaledDeltaTime;

        if (Free)
        {
            // End leaves the view entirely through Stop rather than returning to orbit.
            if (Input.GetKeyDown(KeyCode.End))
            {
                Stop();
                return;
            }
            UpdateFree(dt);
            return;
        }
        EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();

        if (Mouse && player != null && !_mouseBroken)
        {
            try
            {
                Yaw += Input.GetAxis("Mouse X") * MouseSpeed;
                Pitch = Mathf.Clamp(Pitch - Input.GetAxis("Mouse Y") * MouseSpeed, -85f, 85f);
            }
            catch (Exception ex)
            {
                _mouseBroken = true;
                Debug.LogWarning("[NecromancerTome] necroview: мышь не читается (" + ex.Message + ")");
            }
            // Overwrites this frame's player and head rotation with the Start pose, but only on
            // frames when mouse orbiting applies.
            player.rotation = _lockRot;
            head.localRotation = _lockCam;
        }

        if (Input.GetKey(KeyCode.Keypad4))
        {
            Yaw -= TurnSpeed * dt;
        }
        if (Input.GetKey(KeyCode.Keypad6))
        {
            Yaw += TurnSpeed * dt;
        }
        if (Input.GetKey(KeyCode.Keypad8))
        {
            Pitch = Mathf.Min(85f, Pitch + TurnSpeed * dt);
        }
        if (Input.GetKey(KeyCode.Keypad2))
        {
            Pitch = Mathf.Max(-85f, Pitch - TurnSpeed * dt);
        }
        // Keypad zoom holds Dist in 0.1..3, while Start and the set command take any value.
        if (Input.GetKey(KeyCode.KeypadMinus))
        {
            Dist = Mathf.Max(0.1f, Dist - ZoomSpeed * dt);
        }
        if (Input.GetKey(KeyCode.KeypadPlus))
        {
            Dist = Mathf.Min(3.0f, Dist + ZoomSpeed * dt);
        }
        // Resets to yaw 0, pitch 0, distance 0.6: the camera sits 0.6 behind the anchor along the
        // head's forward axis, facing the same way as the head.
        if (Input.GetKeyDown(KeyCode.Keypad5))
        {
            Yaw = 0f;
            Pitch = 0f;
            NecroView.Dist = 0.6f;
        }
        // The offset is built in head space and then rotated by the head; e.g. Yaw 180, Dist 0.6
        // puts the eye 0.6 ahead of the anchor, looking back at the player.
        Quaternion view = Quaternion.Euler(Pitch, Yaw, 0f);
        Vector3 eye = view * new Vector3(0f, 0f, -Dist);
        Vector3 worldTarget = head.TransformPoint(_target);
        _cam.transform.SetPositionAndRotation(worldTarget + head.rotation * eye, head.rotation * view);
    }

    public static string Fmt(float _v)
    {
        // Invariant culture with at most one decimal, e.g. 0.64 prints as 0.6 and 2.0 as 2.
        return _v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Subcommands on, off, set, free, mouse and show; a missing or unknown one, or a failed set,
/// prints the description.
/// </summary>
[Preserve]
public class ConsoleCmdNecroView : ConsoleCmdAbstract
{
    public override string[] getCommands()
    {
        return new string[] { "necroview" };
    }

    public override string getDescription()
    {
        return "NecromancerTome: осмотр рук со стороны - on [вокруг высота расстояние]|off|set вокруг высота расстояние|free (выйти из тела, End - назад)|mouse [off]|show; мышь или цифровой блок 4/6 8/2 +/- 5";
    }

    /// <summary>
    /// Turns a comma into a dot before invariant parsing, so "0,5" reads as 0.5; a missing index or
    /// bad text returns false with 0.
    /// </summary>
    private static bool Num(List<string> _p, int _i, out float _v)
    {
        _v = 0f;

        return _p.Count > _i
            && float.TryParse(_p[_i].Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _v);
    }

    private void Out(string _s)
    {
        SdtdConsole.Instance.Output(_s);
        Debug.Log("[NecromancerTome] necroview: " + _s);
    }

    public override void Execute(System.Collections.Generic.List<string> _params, CommandSenderInfo _senderInfo)
    {
        string cmd = _params.Count > 0 ? _params[0] : "";

        switch (cmd)
        {
            case "on":
                // Each missing or unparsable value falls back on its own: "on 90" gives yaw 90,
                // pitch 10, distance 0.6.
                Out(NecroView.Start(
                    Num(_params, 1, out float yaw) ? yaw : 150f,
                    Num(_params, 2, out float p) ? p : 10f,
                    Num(_params, 3, out float d) ? d : 0.6f));
                return;
            case "off":
                NecroView.Stop();
                Out("осмотр выключен");
                return;
            case "set":
                // Applies only while the view is on and all three numbers parse; values are not
                // clamped here.
                if (NecroView.On && Num(_params, 1, out float y) && Num(_params, 2, out float pitch) && Num(_params, 3, out float dist))
                {
                    NecroView.Yaw = y;
                    NecroView.Pitch = pitch;
                    NecroView.Dist = dist;

                    goto case "show";
                }
                break;
            case "free":
                Out(NecroView.StartFree());
                return;
            case "mouse":
                // Any second word other than "off", or no second word, turns mouse orbiting on.
                NecroView.Mouse = _params.Count > 1 ? _params[1] != "off" : true;
                Out("мышь " + (NecroView.Mouse ? "облетает руки" : "крутит персонажа, облёт - цифровой блок"));
                return;
            case "show":
                Out(NecroView.On
                    ? "вокруг " + NecroView.Fmt(NecroView.Yaw) + ", высота " + NecroView.Fmt(NecroView.Pitch) + ", расстояние " + NecroView.Fmt(NecroView.Dist)
                    : "осмотр выключен");
                return;
        }
        Out(getDescription());
    }
}

[HarmonyPatch(typeof(PlayerMoveController), "Update")]
public static class Patch_PlayerMoveController_Update_NecroView
{
    /// <summary>
    /// During free flight the player is stopped and false makes Harmony skip the original Update;
    /// otherwise the original runs.
    /// </summary>
    public static bool Prefix(PlayerMoveController __instance)
    {
        if (!NecroView.Free)
        {
            return true;
        }
        __instance.stopMoving();

        return false;
    }
}

[HarmonyPatch(typeof(XUiC_MessageBoxWindowGroup), "ShowOkCancel")]
public static class Patch_XUiC_MessageBoxWindowGroup_ShowOkCancel_NoteFlashback
{
    public const string NoteFlashbackVideoPath = "@modfolder(NecromancerTome):Video/DukeNoteFlashback.mp4";
    /// <summary>
    /// Lets the patch's own later call to ShowOkCancel reach the original instead of being
    /// intercepted again.
    /// </summary>
    public static bool bypass;

    public static bool Prefix(XUi _xuiInstance, string _title, string _text, string _icon, Action _onOk, Action _onCancel, bool _openMainMenuOnClose, bool _modal, bool _cancelOnOutsideClick)
    {
        if (bypass)
        {
            return true;
        }

        string dukeNoteTitle = Localization.Get("noteDuke01", false, null);

        // Only a box whose title equals one localized note title is intercepted; every other box
        // passes through.
        if (_xuiInstance == null || _title != dukeNoteTitle)
        {
            return true;
        }
        Debug.Log("[NecromancerTome] NoteFlashbackPatch: Duke's note opened, pausing + playing flashback");
        // The game stays paused while the video plays and is unpaused in the callback whether the
        // video ended or was skipped.
        GameManager.Instance.Pause(true);
        VideoData video = new VideoData();
        video.url = NoteFlashbackVideoPath;
        XUiC_VideoPlayer.PlayVideo(_xuiInstance, video, true, (bool skipped) =>
        {
            Debug.Log("[NecromancerTome] NoteFlashbackPatch: flashback finished (skipped=" + skipped + "), unpausing and showing note text");
            GameManager.Instance.Pause(false);
            bypass = true;

            try
            {
                XUiC_MessageBoxWindowGroup.ShowOkCancel(_xuiInstance, _title, _text, _icon, _onOk, _onCancel, _openMainMenuOnClose, _modal, _cancelOnOutsideClick);
            }
            finally
            {
                // Clearing bypass in finally means later boxes with this title are intercepted
                // again even if showing the box throws.
                bypass = false;
            }
        });

        // Suppresses the box for now; the callback shows it with the same arguments after the
        // video.
        return false;
    }
}

/// <summary>
/// Every use of the single shared property block reads a renderer's current block, sets the
/// emission colour and writes it back before the next renderer.
/// </summary>
public static class OssuaryGlow
{
    public static bool Enabled = true;
    public static bool WispEnabled = true;
    public static Color GlowColor = new Color(6f, 1.4f, 0.35f, 1f);
    /// <summary>
    /// Pulse amplitude: 0.3 swings emission between 0.7 and 1.3 times GlowColor, and 0 turns
    /// pulsing off; the speed is in radians per second of Time.time.
    /// </summary>
    public static float GlowPulse = 0.3f;
    public static float GlowPulseSpeed = 1.6f;
    public static bool WispLog;
    public static bool WispTrace;
    private static readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    public const string WispPath = "#@modfolder(NecromancerTome):Resources/necrowisp?necroWispPrefab.prefab";
    private static GameObject _wispPrefab;
    private static bool _wispTried;

    public static GameObject WispPrefab()
    {
        // The load is tried only once, so a failed load stays null without retrying on later
        // calls.
        if (!_wispTried)
        {
            _wispTried = true;
            _wispPrefab = DataLoader.LoadAsset<GameObject>(WispPath, false);
            Debug.Log("[NecromancerTome] OssuaryGlow: огонёк " + (_wispPrefab != null ? "загружен" : "НЕ загружен: " + WispPath));
        }
        return _wispPrefab;
    }

    public static Transform Model(World _w, Vector3i _pos)
    {
        // Returns the block's spawned model, or null when the chunk, the block entity or its
        // transform is missing.
        Chunk chunk = _w.GetChunkFromWorldPos(_pos) as Chunk;
        BlockEntityData data = chunk?.GetBlockEntity(_pos);

        return data != null && data.bHasTransform ? data.transform : null;
    }

    public static bool Set(Transform _model, bool _on, bool _sphere = true)
    {
        // Returns false only for a null model; missing body, lid, glow or sphere children are
        // skipped. Emission is GlowColor when on and black when off.
        if (_model == null)
        {
            return false;
        }
        foreach (string part in new string[] { "body", "lid" })
        {
            Transform t = _model.Find(part);
            Renderer r = t != null ? t.GetComponent<Renderer>() : null;

            if (r == null)
            {
                continue;
            }
            r.GetPropertyBlock(_mpb);
            _mpb.SetColor(EmissionColorId, _on ? GlowColor : Color.black);
            r.SetPropertyBlock(_mpb);
        }
        Transform glow = _model.Find("glow");

        if (glow != null)
        {
            glow.gameObject.SetActive(_on);
        }
        Transform sph = _model.Find("sphere");

        if (sph != null)
        {
            sph.gameObject.SetActive(_sphere);
        }

        return true;
    }

    // дышащее свечение
    public static void Pulse(Transform _model, float _k)
    {
        // Scales GlowColor by _k, overwriting the emission Set wrote; glow and sphere children
        // keep their state.
        foreach (string part in new string[] { "body", "lid" })
        {
            Transform t = _model.Find(part);
            Renderer r = t != null ? t.GetComponent<Renderer>() : null;

            if (r == null)
            {
                continue;
            }
            r.GetPropertyBlock(_mpb);
            _mpb.SetColor(EmissionColorId, GlowColor * _k);
            r.SetPropertyBlock(_mpb);
        }
    }

    // кости поблизости: _r — радиус, _ry — высота
    public static List<Vector3i> Find(World _w, Vector3i _c, int _r, int _ry)
    {
        // Scans (2r+1)² columns around _c, e.g. r 2 gives 25, each from y-_ry to y+_ry clamped to
        // 1..254, keeping non-child cells whose block GeoOssuary.Is accepts.
        List<Vector3i> res = new List<Vector3i>();

        for (int x = _c.x - _r; x <= _c.x + _r; x++)
        {
            for (int z = _c.z - _r; z <= _c.z + _r; z++)
            {
                for (int y = Mathf.Max(1, _c.y - _ry); y <= Mathf.Min(254, _c.y + _ry); y++)
                {
                    Vector3i pos = new Vector3i(x, y, z);
                    BlockValue bv = _w.GetBlock(pos);

                    if (!bv.ischild && GeoOssuary.Is(bv.Block))
                    {
                        res.Add(pos);
                    }
                }
            }
        }

        return res;
    }
}

public class OssuaryVisual : MonoBehaviour
{
    public Vector3i Pos;
    /// <summary>
    /// Bit field: 2 means fuel is present (sphere shown), 1 means fuel plus an enabled collector
    /// (glow on); -1 matches no computed state, so the first poll always applies.
    /// </summary>
    private int _state = -1;
    /// <summary>
    /// Time.time of the next poll; the phase keeps neighbouring ossuaries from pulsing in step.
    /// </summary>
    private float _next;
    private float _phase;
    private readonly OssuaryWisp _wisp = new OssuaryWisp();

    // The random API may not be called from a field initializer, so the phase is drawn here.
    private void Awake()
    {
        _phase = UnityEngine.Random.Range(0f, 6.28f);
    }

    private void Update()
    {
        // lit uses the last polled state, so the wisp and the pulse follow a fuel change within
        // half a second.
        bool lit = _state > 0 && (_state & 1) != 0 && OssuaryGlow.Enabled;
        _wisp.Tick(transform, lit && OssuaryGlow.WispEnabled);

        if (lit && OssuaryGlow.GlowPulse > 0f)
        {
            OssuaryGlow.Pulse(transform, 1f + OssuaryGlow.GlowPulse * Mathf.Sin(Time.time * OssuaryGlow.GlowPulseSpeed + _phase));
        }

        // Wisp and pulse run every frame, while the tile-entity check below runs at most twice a
        // second.
        if (Time.time < _next)
        {
            return;
        }
        _next = Time.time + 0.5f;

        World w = GameManager.Instance?.World;

        if (w == null)
        {
            return;
        }
        int want;

        if (OssuaryGlow.Enabled)
        {
            want = 0;
            TileEntityCollector te = w.GetTileEntity(Pos) as TileEntityCollector;

            if (te != null)
            {
                bool fuel = false;

                foreach (ItemStack st in te.FuelSlots)
                {
                    if (st != null && !st.IsEmpty())
                    {
                        fuel = true;
                        break;
                    }
                }
                // Fuel with an enabled collector gives 3 (glow and sphere), fuel alone gives 2
                // (sphere only), no fuel gives 0.
                want = (fuel ? 2 : 0) + (fuel && te.anyEnabled() ? 1 : 0);
            }
        }
        else
        {
            // With glow disabled the state is 2: emission off and sphere shown, whatever the fuel.
            want = 2;
        }

        if (want == _state)
        {
            return;
        }
        _state = want;
        OssuaryGlow.Set(transform, (want & 1) != 0, (want & 2) != 0);
    }

    private void OnDestroy()
    {
        // Hands cleanup to the wisp helper when this component is destroyed.
        _wisp.Destroy();
    }
}
