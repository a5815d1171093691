/*
 * Switches a scouting look on and off through the local player's screen effects and lets a console
 * command tune it. On saves the grade material's float properties and colour, then Apply writes
 * the tuned values and sets the grade, posterize, night-vision and brightness effects. Off zeroes
 * all four effects and writes the saved values back. Command edits the overrides, which fall back
 * to the Default fields, and reapplies them only while the look is on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NecromancerTome
{
    public static class SnakeVision
    {
        public const string GradeEffect = "Vibrant";
        public const string PosterEffect = "Posterize";
        public const string NightEffect = "NightVision";
        public const string BrightEffect = "Bright";
        /// <summary>
        /// Grade properties saved by On, restored by Off and listed by Describe; Command matches
        /// tuning names against them.
        /// </summary>
        static readonly string[] FloatProps =
            { "contrast", "saturation", "lows", "mids", "highs", "whitepoint", "_Gamma", "Intensity" };

        static bool _posterize = false;

        static bool _on;
        static readonly Dictionary<string, float> _savedFloats = new Dictionary<string, float>();
        /// <summary>
        /// Per-property overrides from Command, keyed by the exact property name.
        /// </summary>
        static readonly Dictionary<string, float> _tuned = new Dictionary<string, float>();
        static Material _grade;
        static Color _savedColor;
        static Color? _tunedColor;
        /// <summary>
        /// Posterize step count; 0 or less means DefaultSteps is used.
        /// </summary>
        static int _steps;
        public static float DefaultNight = 0f;
        public static float DefaultBright = 0.5f;
        public static float DefaultStrength = 0.5f;
        public static Color DefaultColor = new Color(0.8f, 0.55f, 1f, 1f);
        public static float DefaultContrast = 1f;
        public static float DefaultSaturation = 0.6f;
        public static int DefaultSteps = 8;
        static float? _night; // null = default
        static float? _bright;
        static float? _strength;

        public static void On(EntityPlayerLocal _player)
        {
            ScreenEffects fx = _player?.ScreenEffectManager;
            // A second On while already on does nothing, so the saved values are never overwritten
            // with tuned ones.
            if (fx == null || _on) return;
            _grade = Find(fx, GradeEffect)?.Material;
            if (_grade == null) { Debug.LogWarning("[NecromancerTome] SnakeVision: эффекта 'Vibrant' нет"); return; }
            _savedFloats.Clear();
            // Only properties the material has are saved, and so only those are restored.
            foreach (string p in FloatProps) if (_grade.HasProperty(p)) _savedFloats[p] = _grade.GetFloat(p);
            _savedColor = _grade.GetColor("_color");
            // Set only once a grade material was found; without one the look stays off.
            _on = true;
            Apply(fx);
            Debug.Log("[NecromancerTome] SnakeVision: включено");
        }

        public static void Off(EntityPlayerLocal _player)
        {
            if (!_on) return;
            _on = false;
            ScreenEffects fx = _player?.ScreenEffectManager;
            // The effects are zeroed whether or not the material still exists, and restoring needs
            // only what On saved.
            fx?.SetScreenEffect(GradeEffect, 0f, 0f);
            fx?.SetScreenEffect(PosterEffect, 0f, 0f);
            fx?.SetScreenEffect(NightEffect, 0f, 0f);
            fx?.SetScreenEffect(BrightEffect, 0f, 0f);
            if (_grade != null)
            {
                foreach (KeyValuePair<string, float> f in _savedFloats) _grade.SetFloat(f.Key, f.Value);
                _grade.SetColor("_color", _savedColor);
            }
            Debug.Log("[NecromancerTome] SnakeVision: выключено");
        }

        static void Apply(ScreenEffects _fx)
        {
            // The colour uses DefaultColor until Command sets one.
            _grade.SetColor("_color", _tunedColor ?? DefaultColor);
            SetF("contrast", DefaultContrast);
            SetF("saturation", DefaultSaturation);
            // Tuned values are written after the defaults, so a tuned contrast or saturation wins.
            foreach (KeyValuePair<string, float> f in _tuned) _grade.SetFloat(f.Key, f.Value);
            _fx.SetScreenEffect(GradeEffect, _strength ?? DefaultStrength, 0.3f);

            ScreenEffects.ScreenEffect poster = Find(_fx, PosterEffect);
            if (poster?.Material != null)
                poster.Material.SetFloat("_steps", _steps > 0 ? _steps : DefaultSteps);
            _fx.SetScreenEffect(PosterEffect, _posterize ? 1f : 0f, 0.3f);

            _fx.SetScreenEffect(NightEffect, _night ?? DefaultNight, 0.3f);
            _fx.SetScreenEffect(BrightEffect, _bright ?? DefaultBright, 0.3f);
        }

        static void SetF(string _p, float _v) { if (_grade.HasProperty(_p)) _grade.SetFloat(_p, _v); }

        static ScreenEffects.ScreenEffect Find(ScreenEffects _fx, string _name)
        {
            // Returns the first loaded effect with exactly that name, or null.
            foreach (var e in _fx.loadedEffects) if (e != null && e.Name == _name) return e;
            return null;
        }
        static string RenderQueueText(string _name)
        {
            ScreenEffects fx = GameManager.Instance?.World?.GetPrimaryPlayer()?.ScreenEffectManager;
            ScreenEffects.ScreenEffect e = (fx != null) ? Find(fx, _name) : null;
            // Reports ? when there is no primary player, no such effect or no material.
            return (e?.Material != null) ? e.Material.renderQueue.ToString() : "?";
        }

        public static string Describe()
        {
            // _grade is set only by a successful On, so until then only this hint is returned.
            if (_grade == null) return "necrovision: not initialised yet (enter snake mode or 'necrovision on')";
            string s = "necrovision: " + (_on ? "ON" : "off")
                + ", posterize " + (_posterize ? (_steps > 0 ? _steps : DefaultSteps).ToString() : "off")
                + ", nv " + (_night ?? DefaultNight).ToString("0.##", CultureInfo.InvariantCulture)
                + ", bright " + (_bright ?? DefaultBright).ToString("0.##", CultureInfo.InvariantCulture)
                + ", strength " + (_strength ?? DefaultStrength).ToString("0.##", CultureInfo.InvariantCulture)
                + ", queue grade/poster/nv " + RenderQueueText(GradeEffect) + "/" + RenderQueueText(PosterEffect) + "/" + RenderQueueText(NightEffect)
                + "\n  color " + _grade.GetColor("_color").ToString("F2");
            foreach (string p in FloatProps)
                if (_grade.HasProperty(p))
                    s += "\n  " + p + " " + _grade.GetFloat(p).ToString("0.###", CultureInfo.InvariantCulture);
            return s;
        }

        public static string Command(List<string> _params, EntityPlayerLocal _player)
        {
            // With no arguments the command only reports the current state.
            if (_params.Count == 0) return Describe();
            string action = _params[0].ToLowerInvariant();
            float r, g, b, value;
            if (action == "on") { On(_player); return Describe(); }
            if (action == "off") { Off(_player); return "necrovision: off"; }
            if (action == "reset")
            {
                // Reset clears the tuning without leaving scouting vision; while on, the saved
                // values go back on the material and the active look is reapplied below.
                if (_on) foreach (KeyValuePair<string, float> f in _savedFloats) _grade.SetFloat(f.Key, f.Value);
                _tuned.Clear(); _tunedColor = null; _steps = 0; _posterize = false;
                _night = null; _strength = null; _bright = null;
            }
            else if (action == "color" && _params.Count >= 4
                && float.TryParse(_params[1], NumberStyles.Float, CultureInfo.InvariantCulture, out r)
                && float.TryParse(_params[2], NumberStyles.Float, CultureInfo.InvariantCulture, out g)
                && float.TryParse(_params[3], NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                _tunedColor = new Color(r, g, b, 1f);
            else if (action == "nv" && _params.Count >= 2 && float.TryParse(_params[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                _night = value;
            else if (action == "strength" && _params.Count >= 2 && float.TryParse(_params[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                _strength = value;
            else if (action == "bright" && _params.Count >= 2 && float.TryParse(_params[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                _bright = value;
            else if (action == "posterize" && _params.Count >= 2)
            {
                // A value that is neither off nor an integer changes nothing, but the command
                // still reapplies and reports.
                if (_params[1] == "off") { _posterize = false; }
                else if (int.TryParse(_params[1], out int st)) { _posterize = true; _steps = st; }
            }
            else if (_params.Count >= 2 && float.TryParse(_params[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                string match = null;
                foreach (string p in FloatProps) if (p.ToLowerInvariant() == action || p.TrimStart('_').ToLowerInvariant() == action) match = p;
                if (match == null) return "necrovision: unknown '" + action + "'. Try: help necrovision";
                _tuned[match] = value;
            }
            else return "necrovision: bad arguments. Try: help necrovision";
            // While off, changes are only stored and take effect at the next On.
            if (_on && _player?.ScreenEffectManager != null) Apply(_player.ScreenEffectManager);
            return Describe();
        }
    }
}
