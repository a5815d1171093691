/*
 * Layers custom animation onto the local player's body after the game's own animator has run. A
 * Harmony postfix on the body controller's Update pushes stored Animator parameters and speed each
 * frame. LateUpdate then applies a clip rewind, pose mimicry, a frozen snapshot, per-bone
 * rotations and the held item's transform, in that order. All of this works from static fields
 * that callers fill, and a change of primary player id clears them and the bone cache.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace NecromancerTome
{
	// NecroBody: анимации тела игрока. Вся поза - в LateUpdate, чтобы её не затер своей анимацией AvatarMultiBodyController.
	[HarmonyPatch(typeof(AvatarMultiBodyController), "Update")]
	public static class Patch_AvatarMultiBodyController_Update_NecroBody
	{
		/// <summary>
		/// Runs after the game's Update has written its own parameters, so ours win for this frame;
		/// controllers of other entities are ignored by comparing against the primary player.
		/// </summary>
		public static void Postfix(AvatarMultiBodyController __instance)
		{
			// Same cheap test as ApplyParams' early exit, checked before the player lookup so most
			// calls cost almost nothing.
			if (NecroBody.Params.Count > 0 || NecroBody.Speed != 1f)
			{
				EntityPlayerLocal player = NecroBody.Player();
				if (player != null && __instance.Entity == player)
				{
					NecroBody.ApplyParams();
				}
			}
		}
	}

	public static class NecroBody
	{
		// поза: кость → углы (euler, поверх анимации)
		public static readonly Dictionary<string, Vector3> Pose = new();
		// Freeze - кости замирают в снятой позе
		public static bool Freeze;
		// параметры Animator-контроллера, выставляются каждый кадр
		public static readonly Dictionary<string, float> Params = new();
		// Speed - скорость Animator-контроллера (1 - норма)
		public static float Speed = 1f;
		// localPosition/localEulerAngles предмета в руках (null - от анимации)
		public static Vector3? ItemPos, ItemRot;

		// кэш костей
		private static readonly Dictionary<string, Transform> _bones = new();
		/// <summary>
		/// The three lists are parallel by index: transform i is restored to position i and
		/// rotation i while Freeze is set.
		/// </summary>
		private static readonly List<Transform> _frozen = new();
		private static readonly List<Vector3> _frozenPos = new();
		private static readonly List<Quaternion> _frozenRot = new();
		private static Animator _anim;
		/// <summary>
		/// Starts at -1, which is also the id used when there is no player, so the first frame with
		/// a player triggers one Reset.
		/// </summary>
		private static int _playerId = -1;
		// воспроизведение клипа напрямую через PlayableGraph; незацикленный клип перематывается в начало
		private static PlayableGraph _graph;
		private static AnimationClipPlayable _clip;
		public static string Playing;
		/// <summary>
		/// Scans every loaded AnimationClip, not only those in the scene; the match is a
		/// case-insensitive substring, and an empty filter keeps all clips. With duplicate names
		/// the first one seen is kept, and the result is sorted by ordinal name.
		/// </summary>
		public static List<AnimationClip> FindClips(string _filter)
		{
			List<AnimationClip> clips = new List<AnimationClip>();
			HashSet<string> names = new HashSet<string>();
			foreach (AnimationClip c in Resources.FindObjectsOfTypeAll<AnimationClip>())
			{
				if (c != null && (_filter.Length == 0 || c.name.IndexOf(_filter, StringComparison.OrdinalIgnoreCase) >= 0) && names.Add(c.name))
				{
					clips.Add(c);
				}
			}
			clips.Sort((_a, _b) => string.CompareOrdinal(_a.name, _b.name));
			return clips;
		}

		public static string Play(string _name, float _speed)
		{
			Animator animator = Anim();
			if (animator == null)
			{
				return "нет аниматора тела";
			}
			AnimationClip clip = null;
			// Prefers an exact, case-sensitive name match, otherwise the first partial match in
			// sorted order. Example: "run" against "Run" and "run_fast" picks "Run", because
			// ordinal order puts uppercase first.
			foreach (AnimationClip c in FindClips(_name))
			{
				if (c.name == _name)
				{
					clip = c;
					break;
				}
				clip = clip ?? c;
			}
			if (clip == null)
			{
				return "нет загруженной анимации «" + _name + "» (necrobody anims слово)";
			}
			// Destroys any earlier graph so only one manual graph drives the animator at a time.
			StopPlay();
			_graph = PlayableGraph.Create("NecroBodyPlay");
			// GameTime makes playback follow the game's time scale.
			_graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
			AnimationPlayableOutput output = AnimationPlayableOutput.Create(_graph, "body", animator);
			_clip = AnimationClipPlayable.Create(_graph, clip);
			_clip.SetSpeed(_speed);
			output.SetSourcePlayable(_clip);
			_graph.Play();
			Playing = clip.name;
			return "играет " + clip.name + " (" + F(clip.length) + " с" + (clip.isLooping ? ", петля" : "") + (clip.humanMotion ? ", гуманоид" : ", не гуманоид - может лечь криво") + "), скорость " + F(_speed);
		}

		// ближайший живой entity рядом (источник для повтора позы)
		public static EntityAlive Nearest(float _radius, bool _zombiesOnly)
		{
			EntityPlayerLocal player = Player();
			if (player == null)
			{
				return null;
			}
			EntityAlive nearest = null;
			// Squared distances avoid a square root; the radius is squared to match (10 gives
			// 100), so only entities strictly inside it count.
			float best = _radius * _radius;
			foreach (Entity ent in GameManager.Instance.World.Entities.list)
			{
				EntityAlive alive = ent as EntityAlive;
				if (alive != null && alive != player && !alive.IsDead() && (!_zombiesOnly || alive is EntityZombie))
				{
					float dist = (alive.position - player.position).sqrMagnitude;
					if (dist < best)
					{
						best = dist;
						nearest = alive;
					}
				}
			}
			return nearest;
		}

		/// <summary>
		/// Uses the character body's animator transform when there is one, otherwise the model
		/// transform.
		/// </summary>
		private static Transform ModelRoot(EntityAlive _e)
		{
			if (_e == null || _e.emodel == null)
			{
				return null;
			}
			AvatarCharacterController avatar = _e.emodel.avatarController as AvatarCharacterController;
			if (avatar?.CharacterBody?.Animator != null)
			{
				return avatar.CharacterBody.Animator.transform;
			}
			// иначе - трансформ модели
			return _e.emodel.GetModelTransform();
		}

		private static EntityAlive _mimic;
		private static readonly List<Transform> _mimicSrc = new();
		private static readonly List<Transform> _mimicDst = new();

		// тело повторяет позу живого entity по именам костей
		public static string Mimic(EntityAlive _src)
		{
			StopMimic();
			Animator animator = Anim();
			Transform root = ModelRoot(_src);
			if (animator == null || root == null)
			{
				return "нет тела игрока или источника";
			}
			// Keeps the first transform for each name, the same rule Bone uses for the player's
			// own cache.
			Dictionary<string, Transform> source = new Dictionary<string, Transform>();
			foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
			{
				if (!source.ContainsKey(t.name))
				{
					source[t.name] = t;
				}
			}
			foreach (Transform t in animator.GetComponentsInChildren<Transform>(true))
			{
				// Pairs bones only by name; the player's animator root and the source root are
				// skipped so whole-model placement is never copied.
				if (t != animator.transform && source.TryGetValue(t.name, out Transform from) && from != root)
				{
					_mimicDst.Add(t);
					_mimicSrc.Add(from);
				}
			}
			_mimic = _src;
			return "тело повторяет за " + _src.EntityName + " (id " + _src.entityId + "): общих костей " + _mimicDst.Count;
		}

		public static void StopMimic()
		{
			_mimic = null;
			_mimicSrc.Clear();
			_mimicDst.Clear();
		}

		private static void ApplyMimic()
		{
			if (_mimic == null)
			{
				return;
			}
			// Mimicry ends when the source dies or its first bone is destroyed; Unity's null check
			// catches destroyed transforms.
			if (_mimic.IsDead() || _mimicSrc.Count == 0 || _mimicSrc[0] == null)
			{
				StopMimic();
				return;
			}
			// повтор живой позы; позицию костей не трогаем, кроме Hips
			for (int i = 0; i < _mimicDst.Count; i++)
			{
				Transform src = _mimicSrc[i];
				Transform dst = _mimicDst[i];
				if (src == null || dst == null)
				{
					continue;
				}
				// Only rotation is copied, so limb lengths stay the player's own; Hips also takes
				// position so the body's height and offset follow the source.
				dst.localRotation = src.localRotation;
				if (dst.name == "Hips")
				{
					dst.localPosition = src.localPosition;
				}
			}
		}

		public static void StopPlay()
		{
			// IsValid is false for the default graph and after Destroy, so StopPlay may be called
			// repeatedly.
			if (_graph.IsValid())
			{
				_graph.Destroy();
			}
			Playing = null;
		}

		// незацикленный клип ручного графа перематываем в начало
		private static void LoopPlay()
		{
			if (!_graph.IsValid())
			{
				return;
			}
			AnimationClip c = _clip.GetAnimationClip();
			// Rewinds once the playable's time reaches the clip length; looping clips are left to
			// wrap on their own.
			if (c != null && !c.isLooping && _clip.GetTime() >= c.length)
			{
				// дошло до конца - начинаем сначала
				_clip.SetTime(0);
			}
		}

		public static EntityPlayerLocal Player() => GameManager.Instance?.World?.GetPrimaryPlayer();
		public static BodyAnimator Body() => (Player()?.emodel?.avatarController as AvatarCharacterController)?.CharacterBody;
		public static Animator Anim() => Body()?.Animator;

		/// <summary>
		/// Playback and mimicry are not part of this test; LateUpdate runs them before checking it.
		/// </summary>
		public static bool Active => Params.Count > 0 || Pose.Count > 0 || Freeze || Speed != 1f || ItemPos.HasValue || ItemRot.HasValue;

		// кость тела по имени: по всей иерархии аниматора (активность не важна), кэш на Animator
		public static Transform Bone(string _name)
		{
			Animator animator = Anim();
			if (animator == null)
			{
				return null;
			}
			// The cache is rebuilt whenever the animator instance changes, and the freeze list is
			// cleared so the next frozen frame takes a fresh snapshot.
			if (animator != _anim)
			{
				_anim = animator;
				_bones.Clear();
				_frozen.Clear();
				foreach (Transform t in animator.GetComponentsInChildren<Transform>(true))
				{
					if (!_bones.ContainsKey(t.name))
					{
						_bones[t.name] = t;
					}
				}
			}
			return _bones.TryGetValue(_name, out Transform bone) ? bone : null;
		}

		/// <summary>
		/// Animator speed is restored here because ApplyParams stops writing it once Speed is back
		/// to 1.
		/// </summary>
		public static void Reset()
		{
			StopPlay();
			StopMimic();
			Params.Clear();
			Pose.Clear();
			Freeze = false;
			_frozen.Clear();
			ItemPos = null;
			ItemRot = null;
			if (Speed != 1f)
			{
				Speed = 1f;
				Animator animator = Anim();
				if (animator != null)
				{
					animator.speed = 1f;
				}
			}
		}

		public static void Unfreeze()
		{
			_frozen.Clear();
			_frozenPos.Clear();
			_frozenRot.Clear();
		}

		// параметр аниматора по имени (тип из объявленного), false - такого нет
		public static bool SetParam(Animator _a, string _name, float _v)
		{
			// Linear scan of the declared parameters, with the declared type choosing the setter.
			// An Int truncates (2.7 gives 2), a Bool is true for any non-zero value, and a Trigger
			// ignores the value and fires on every call.
			foreach (AnimatorControllerParameter p in _a.parameters)
			{
				if (p.name != _name)
				{
					continue;
				}
				switch (p.type)
				{
					case AnimatorControllerParameterType.Float: _a.SetFloat(p.nameHash, _v); break;
					case AnimatorControllerParameterType.Int: _a.SetInteger(p.nameHash, (int)_v); break;
					case AnimatorControllerParameterType.Bool: _a.SetBool(p.nameHash, _v != 0f); break;
					case AnimatorControllerParameterType.Trigger: _a.SetTrigger(p.nameHash); break;
				}
				return true;
			}
			return false;
		}

		// параметры/скорость наши - каждый кадр, после своей анимации
		public static void ApplyParams()
		{
			if (Params.Count == 0 && Speed == 1f)
			{
				return;
			}
			Animator animator = Anim();
			if (animator == null)
			{
				return;
			}
			foreach (KeyValuePair<string, float> kv in Params)
			{
				SetParam(animator, kv.Key, kv.Value);
			}
			// Written every frame because the game can overwrite the animator's speed.
			animator.speed = Speed;
		}

		// поза/заморозка в LateUpdate после аниматора; при смене игрока всё сбрасывается
		public static void LateUpdate()
		{
			EntityPlayerLocal player = Player();
			int id = player != null ? player.entityId : -1;
			// A new or missing player resets everything and skips the rest of this frame; the bone
			// cache is rebuilt on the next call to Bone.
			if (id != _playerId)
			{
				_playerId = id;
				Reset();
				_anim = null;
				_bones.Clear();
				return;
			}
			// These run before the Active check, so a clip or mimicry works with no other
			// overrides set.
			LoopPlay();
			ApplyMimic();

			// Bone("") is called to refresh _anim and the cache; _anim stays null only when there
			// is no animator.
			if (!Active || (Bone("") == null && _anim == null))
			{
				return;
			}
			if (Freeze)
			{
				// The snapshot is taken on the first frozen frame, or again if its first transform
				// was destroyed. It captures the pose as animated this frame, and later frames
				// restore it.
				if (_frozen.Count == 0 || _frozen[0] == null)
				{
					Unfreeze();
					foreach (Transform t in _anim.GetComponentsInChildren<Transform>(true))
					{
						_frozen.Add(t);
						_frozenPos.Add(t.localPosition);
						_frozenRot.Add(t.localRotation);
					}
					Debug.Log("[NecromancerTome] necrobody: заморожено костей " + _frozen.Count);
				}
				else
				{
					// восстановление снятой позы
					for (int i = 0; i < _frozen.Count; i++)
					{
						if (_frozen[i] != null)
						{
							_frozen[i].localPosition = _frozenPos[i];
							_frozen[i].localRotation = _frozenRot[i];
						}
					}
				}
			}
			foreach (KeyValuePair<string, Vector3> kv in Pose)
			{
				Transform bone = Bone(kv.Key);
				if (bone != null)
				{
					// Sets an absolute local rotation rather than adding to the animation. Because
					// it runs after the freeze restore, a bone listed here overrides its frozen
					// rotation; for example (0, 90, 0) turns the bone 90° about its local Y axis.
					bone.localRotation = Quaternion.Euler(kv.Value);
				}
			}
			// предмет в руках: только не в FPV
			if ((ItemPos.HasValue || ItemRot.HasValue) && player.emodel != null && !player.emodel.IsFPV)
			{
				// Only the multi-body controller exposes the held item transform, and first-person
				// view is skipped.
				Transform held = (player.emodel.avatarController as AvatarMultiBodyController)?.heldItemTransform;
				if (held != null)
				{
					if (ItemPos.HasValue)
					{
						held.localPosition = ItemPos.Value;
					}
					if (ItemRot.HasValue)
					{
						held.localEulerAngles = ItemRot.Value;
					}
				}
			}
		}

		/// <summary>
		/// Invariant culture with at most three decimals: 1.23456 gives "1.235" and 2 gives "2".
		/// </summary>
		public static string F(float _v) => _v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
		public static string F(Vector3 _v) => F(_v.x) + " " + F(_v.y) + " " + F(_v.z);
	}
}
