// Part of the stand-in for the host game: the local player, what it looks at, and its move controller.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class EntityPlayerLocal : EntityPlayer
{
    public PlayerActionsLocal playerInput = new PlayerActionsLocal();
    public Camera playerCamera;
    public Transform cameraTransform;
    public PlayerMoveController moveController;
    public bool bFirstPersonView = true;
    /// <summary>What the crosshair is on, refreshed each tick by a raycast along the look direction.</summary>
    public WorldRayHitInfo HitInfo = new WorldRayHitInfo();
    public float Reach = 4f;
    public float Stamina = 100f;
    public readonly DataItem<bool> IsGodMode = new DataItem<bool>(false);
    /// <summary>Where the player entered the world; it respawns there.</summary>
    public Vector3 SpawnPos;

    public override void InitFromClass(EntityClass _ec)
    {
        base.InitFromClass(_ec);
        GameObject cam = new GameObject("Camera");
        cam.transform.SetParent(transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        playerCamera = cam.AddComponent<Camera>();
        cam.AddComponent<vp_FPCamera>();
        cameraTransform = cam.transform;
        moveController = gameObject.AddComponent<PlayerMoveController>();
        moveController.entityPlayerLocal = this;
        EntityName = "Player";
        ScreenEffectManager = gameObject.AddComponent<ScreenEffects>();
    }

    public static readonly List<Color> crosshairColors = new List<Color> { Color.white, Color.red, Color.green, Color.yellow, Color.cyan };
    public static void DrawDynamicCrosshair(float _x, float _y, float _w, float _h, float _gap, float _outerAlpha, float _alpha, Color _color) { }
    public PlayerHand Hand = new PlayerHand();
    public ScreenEffects ScreenEffectManager;
    public bool HoldingItemLayerShown = true;
    public string PlayerDisplayName { get { return EntityName; } }
    public LocalPlayerUI PlayerUI { get { return LocalPlayerUI.GetUIForPlayer(this); } }
    public PersistentPlayerData PersistentPlayerData { get { return GameManager.Instance.persistentPlayers.GetPlayerDataFromEntityID(entityId); } }
    public Vector2 GetCrosshairPosition2D() { return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f); }
    public void SetIgnoredByAI(bool _on) { IsIgnoredByAI = _on; }
    public void ShowHoldingItemLayer(bool _show) { HoldingItemLayerShown = _show; }
    /// <summary>Moves the player (and turns it when a rotation is given).</summary>
    public void TeleportToPosition(Vector3 _pos, bool _onlyIfNotFlying = false, Vector3? _rot = null)
    {
        SetPosition(_pos);
        if (_rot.HasValue) rotation = _rot.Value;
        UpdateHitInfo();
    }
    public void SetFirstPersonView(bool _fp, bool _lerp) { bFirstPersonView = _fp; }
    public void LookAt(Vector3 _p)
    {
        Vector3 d = _p - getHeadPosition();
        rotation = new Vector3(Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
        UpdateHitInfo();
    }
    /// <summary>Casts the look ray: the first entity or solid block within reach.</summary>
    public void UpdateHitInfo()
    {
        if (world == null) return;
        Voxel.Raycast(world, GetLookRay(), Reach * 4f, -555528221, 69, 0f);
        HitInfo = Voxel.voxelRayHitInfo.Clone();
    }
    public override void OnUpdateEntity()
    {
        base.OnUpdateEntity();
        UpdateHitInfo();
    }
    /// <summary>
    /// Draws nothing in this stub, and DrawDynamicCrosshair is empty too; in the game,
    /// guiDrawCrosshair draws the crosshair on the HUD each GUI pass.
    /// </summary>
    protected void guiDrawCrosshair(NGuiWdwInGameHUD _guiInGame, bool bModalWindowOpen) { }
    public NGuiWdwInGameHUD InGameHUD;
    protected void OnGUI() { if (InGameHUD == null) InGameHUD = gameObject.AddComponent<NGuiWdwInGameHUD>(); guiDrawCrosshair(InGameHUD, PlayerUI != null && PlayerUI.windowManager.IsModalWindowOpen()); }
    protected void LateUpdate() { }
    public override void ClientKill(DamageSource _dmgSource) { base.ClientKill(_dmgSource); PlayerUI?.windowManager.Open(XUiC_SpawnSelectionWindow.ID, false); }
}

public class PlayerHand { public bool isSwitching; }

/// <summary>A map marker of a player.</summary>
public class Waypoint { public Vector3i pos; public string name, icon; }
public class WaypointCollection { public readonly List<Waypoint> Collection = new List<Waypoint>(); }
public partial class EntityPlayer { public readonly WaypointCollection Waypoints = new WaypointCollection(); }

/// <summary>Moves the local player from its input and hands the activate key to what the player looks at.</summary>
public class PlayerMoveController : MonoBehaviour
{
    public static PlayerMoveController Instance;
    public EntityPlayerLocal entityPlayerLocal;
    public float MoveSpeed = 4f;
    public Vector2 mouseLookSensitivity = Vector2.one * 5f;
    public int invertMouse = 1;
    /// <summary>The activation text of what the crosshair is on (empty when nothing).</summary>
    public string strTextLabelPointingTo = "";
    public PlayerActionsLocal playerInput { get { return entityPlayerLocal?.playerInput; } }
    public LocalPlayerUI playerUI { get { return entityPlayerLocal?.PlayerUI; } }
    private void Awake() { Instance = this; }
    public void stopMoving() { if (entityPlayerLocal != null) entityPlayerLocal.motion = Vector3.zero; }

    protected void Update()
    {
        EntityPlayerLocal p = entityPlayerLocal;
        if (p == null || p.world == null || p.IsDead()) return;
        Vector2 mv = p.playerInput.Move.Vector;
        if (mv.sqrMagnitude > 0f && !p.emodel.IsRagdollActive)
        {
            Vector3 fwd = Quaternion.Euler(0f, p.rotation.y, 0f) * Vector3.forward, right = Quaternion.Euler(0f, p.rotation.y, 0f) * Vector3.right;
            p.motion = (fwd * mv.y + right * mv.x) * MoveSpeed * Time.deltaTime;
            p.SetPosition(p.position + p.motion);
        }
        p.UpdateHitInfo();
        strTextLabelPointingTo = PointingText(p) ?? "";
        HandleInteraction(p.playerInput.Activate.WasPressed || p.playerInput.PermanentActions.Activate.WasPressed);
    }

    private static string PointingText(EntityPlayerLocal _p)
    {
        WorldRayHitInfo hit = _p.HitInfo;
        if (!hit.bHitValid || hit.hit.distanceSq > _p.Reach * _p.Reach) return null;
        if (ItemActionAttack.GetEntityFromHit(hit) is EntityAlive e) return e.GetActivationText(_p.world, hit.hit.blockPos, hit.hit.blockValue, _p);
        BlockValue bv = hit.hit.blockValue;
        return bv.Block.HasBlockActivationCommands(_p.world, bv, hit.hit.blockPos, _p) ? bv.Block.GetActivationText(_p.world, bv, hit.hit.blockPos, _p) ?? bv.Block.GetLocalizedBlockName() : bv.Block.GetActivationText(_p.world, bv, hit.hit.blockPos, _p);
    }

    /// <summary>With the activate key: the first enabled command of the entity or block in the crosshair.</summary>
    protected void HandleInteraction(bool _activate)
    {
        EntityPlayerLocal p = entityPlayerLocal;
        if (!_activate || p == null) return;
        p.UpdateHitInfo();
        WorldRayHitInfo hit = p.HitInfo;
        if (!hit.bHitValid || hit.hit.distanceSq > p.Reach * p.Reach) return;
        if (ItemActionAttack.GetEntityFromHit(hit) is EntityAlive e)
        {
            EntityActivationCommand c = e.GetActivationCommands(hit.hit.blockPos, p).FirstOrDefault(x => x.enabled);
            if (c != null) e.OnEntityActivated(c, hit.hit.blockPos, p);
            return;
        }
        BlockValue bv = hit.hit.blockValue;
        Vector3i pos = hit.hit.blockPos;
        if (bv.Block.HasBlockActivationCommands(p.world, bv, pos, p))
        {
            BlockActivationCommand c = bv.Block.GetBlockActivationCommands(p.world, bv, pos, p).FirstOrDefault(x => x.enabled);
            if (c != null) bv.Block.OnBlockActivated(c.text, p.world, pos, bv, p);
        }
        else bv.Block.OnBlockActivated(p.world, pos, bv, p);
    }
}
