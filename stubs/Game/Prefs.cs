// Part of the stand-in for the host game (preferences, game stats, constants, version, time helpers): not the real thing.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum EnumGamePrefs { LandClaimSize, ShowCrosshair, CrosshairColor, CrosshairSize, CrosshairScale }

public static class GamePrefs
{
    private static readonly Dictionary<EnumGamePrefs, object> values = new Dictionary<EnumGamePrefs, object>
    {
        { EnumGamePrefs.LandClaimSize, 41 }, { EnumGamePrefs.ShowCrosshair, true }, { EnumGamePrefs.CrosshairColor, 0 },
        { EnumGamePrefs.CrosshairSize, 1f }, { EnumGamePrefs.CrosshairScale, 1f },
    };
    public static object GetObject(EnumGamePrefs _pref) { return values.TryGetValue(_pref, out object v) ? v : null; }
    public static int GetInt(EnumGamePrefs _pref) { return Convert.ToInt32(GetObject(_pref) ?? 0); }
    public static float GetFloat(EnumGamePrefs _pref) { return Convert.ToSingle(GetObject(_pref) ?? 0f); }
    public static bool GetBool(EnumGamePrefs _pref) { return Convert.ToBoolean(GetObject(_pref) ?? false); }
    public static string GetString(EnumGamePrefs _pref) { return Convert.ToString(GetObject(_pref)) ?? ""; }
    public static void Set(EnumGamePrefs _pref, object _value) { values[_pref] = _value; }
}

public enum EnumGameStats { BloodMoonDay }

public static class GameStats
{
    private static readonly Dictionary<EnumGameStats, int> values = new Dictionary<EnumGameStats, int>();
    /// <summary>A value that was set; unset BloodMoonDay is the day of the coming (or running) blood moon, every 7th day.</summary>
    public static int GetInt(EnumGameStats _stat)
    {
        if (values.TryGetValue(_stat, out int v)) return v;
        World w = GameManager.Instance?.World;
        if (_stat != EnumGameStats.BloodMoonDay || w == null) return 0;
        int day = GameUtils.WorldTimeToDays(w.worldTime);
        if (GameUtils.WorldTimeToHours(w.worldTime) < w.DawnHour && day > 1) day--;
        return (day + 6) / 7 * 7;
    }
    public static void Set(EnumGameStats _stat, int _value) { values[_stat] = _value; }
}

public class VersionInformation
{
    public int Major, Minor, Build;
    public VersionInformation(int _major, int _minor, int _build) { Major = _major; Minor = _minor; Build = _build; }
    public string LongStringNoBuild { get { return "V " + Major + "." + Minor; } }
}

public static class Constants
{
    /// <summary>The game version the stand-in reports; a setting.</summary>
    public static VersionInformation cVersionInformation = new VersionInformation(3, 40, 1);
    public static float cPlayerInteractDistance = 3f, cDigAndBuildDistance = 5f, cCollectItemDistance = 3f;
}

/// <summary>World time: 1000 ticks an hour, 24000 a day, day 1 starts at 0.</summary>
public static class GameUtils
{
    public static int WorldTimeToDays(ulong _worldTime) { return (int)(_worldTime / 24000) + 1; }
    public static int WorldTimeToHours(ulong _worldTime) { return (int)(_worldTime / 1000 % 24); }
    /// <summary>From dusk of the blood moon day to dawn of the next day.</summary>
    public static bool IsBloodMoonTime(ulong _worldTime, (float duskHour, float dawnHour) _duskDawnTimes, int _bmDay)
    {
        int day = WorldTimeToDays(_worldTime);
        float hour = _worldTime % 24000 / 1000f;
        return _bmDay > 0 && ((day == _bmDay && hour >= _duskDawnTimes.duskHour) || (day == _bmDay + 1 && hour < _duskDawnTimes.dawnHour));
    }
    public static bool IsBlockOrTerrain(string _tag) { return _tag != null && _tag.StartsWith("T_"); }
    /// <summary>The root of an entity that was hit (tags "E_..."), else the hit transform itself.</summary>
    public static Transform GetHitRootTransform(string _tag, Transform _hitTransform)
    {
        return _hitTransform != null && _tag != null && _tag.StartsWith("E_") ? _hitTransform.root : _hitTransform;
    }
}

public static class Utils
{
    public enum EnumHitDirection { Front, Back, Left, Right, Explosion, None }
    public static float FastMin(float _a, float _b) { return _a < _b ? _a : _b; }
    public static float FastMoveTowards(float _current, float _target, float _maxDelta) { return Mathf.MoveTowards(_current, _target, _maxDelta); }
}

namespace Platform
{
    public static class PlatformManager
    {
        public static readonly PlatformUserIdentifierAbs InternalLocalUserIdentifier = new PlatformUserIdentifierAbs("Local_Player");
    }
}

/// <summary>Counts the challenge awards credited per stat.</summary>
public class QuestEventManager
{
    public static QuestEventManager Current = new QuestEventManager();
    public readonly Dictionary<string, int> ChallengeAwards = new Dictionary<string, int>();
    public void ChallengeAwardCredited(string _challengeStat, int _count)
    {
        ChallengeAwards.TryGetValue(_challengeStat, out int n);
        ChallengeAwards[_challengeStat] = n + _count;
    }
}

public enum TraderAreaStates { None, Protected }

public static class MarchingCubes
{
    public const sbyte DensityTerrain = sbyte.MinValue;
}
