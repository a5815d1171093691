// Part of the stand-in for the host game and its engine: player input actions (pressed by the host or a test) and Unity's Input.
using System.Collections.Generic;
using UnityEngine;

namespace InControl
{
    /// <summary>A button: Press/Release set its state for the next frame; WasPressed holds for one frame.</summary>
    public class PlayerAction
    {
        public string Name;
        public readonly List<string> Bindings = new List<string>();
        private bool down, wasDown;
        private int changedFrame = -1;
        /// <summary>
        /// Unlike InControl, whose constructor takes the owning action set and registers the action
        /// with it, this one takes an optional binding name and stores it in Bindings.
        /// </summary>
        public PlayerAction(string _name, string _key = null) { Name = _name; if (_key != null) Bindings.Add(_key); }
        public string GetBindingString(bool _joystick) { return Bindings.Count > 0 ? Bindings[0] : ""; }
        public void Press() { wasDown = down; down = true; changedFrame = Time.frameCount; }
        public void Release() { wasDown = down; down = false; changedFrame = Time.frameCount; }
        public bool IsPressed { get { return down; } }
        public bool WasPressed { get { return down && changedFrame >= Time.frameCount - 1 && !wasDown; } }
        public float Value { get { return down ? 1f : 0f; } }
        public static implicit operator bool(PlayerAction _a) { return _a != null && _a.IsPressed; }
    }


    public class PlayerTwoAxisAction
    {
        /// <summary>
        /// X and Y are plain fields set directly; in InControl they are read-only and computed from
        /// the bound actions.
        /// </summary>
        public float X, Y;
        public Vector2 Vector { get { return new Vector2(X, Y); } }
        public Vector2 Value { get { return Vector; } }
    }

    public abstract class PlayerActionSet
    {
        public bool Enabled = true;
    }
}

public class PlayerActionsPermanent : InControl.PlayerActionSet
{
    public readonly InControl.PlayerAction Activate = new InControl.PlayerAction("Activate", "E");
    public readonly InControl.PlayerAction Reload = new InControl.PlayerAction("Reload", "R");
    public readonly InControl.PlayerAction Cancel = new InControl.PlayerAction("Cancel", "Escape");
}

/// <summary>The local player's input actions.</summary>
public class PlayerActionsLocal : InControl.PlayerActionSet
{
    public readonly InControl.PlayerAction Primary = new InControl.PlayerAction("Primary", "Mouse0");
    public readonly InControl.PlayerAction Secondary = new InControl.PlayerAction("Secondary", "Mouse1");
    public readonly InControl.PlayerAction Activate = new InControl.PlayerAction("Activate", "E");
    public readonly InControl.PlayerAction Reload = new InControl.PlayerAction("Reload", "R");
    public readonly InControl.PlayerAction Jump = new InControl.PlayerAction("Jump", "Space");
    public readonly InControl.PlayerAction Crouch = new InControl.PlayerAction("Crouch", "C");
    public readonly InControl.PlayerAction Run = new InControl.PlayerAction("Run", "LeftShift");
    public readonly InControl.PlayerAction ToggleCrouch = new InControl.PlayerAction("ToggleCrouch", "LeftControl");
    public readonly InControl.PlayerAction Menu = new InControl.PlayerAction("Menu", "Escape");
    public readonly InControl.PlayerAction Inventory = new InControl.PlayerAction("Inventory", "Tab");
    public readonly InControl.PlayerTwoAxisAction Move = new InControl.PlayerTwoAxisAction();
    public readonly InControl.PlayerTwoAxisAction Look = new InControl.PlayerTwoAxisAction();
    public readonly PlayerActionsPermanent PermanentActions = new PlayerActionsPermanent();
}
