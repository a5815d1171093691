/*
 * A custom AI task that makes an entity run away for a limited time, either from the shared
 * SnakePos or from a specific threat entity. The static Scare and ScareFrom add the task to an
 * entity only if it is missing, then overwrite its threat, speed, distance and deadline on every
 * call; Refresh only pushes the deadline forward. While the task runs, Update picks a new escape
 * point FleeDistance away every RetargetTicks updates and requests a path there. Reset clears the
 * threat as attack and revenge target when the task ends.
 */
using System.Diagnostics;
using GamePath;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace NecromancerTome
{
    // Убегание зомби от угрозы: отдельная задача AI с приоритетом 1.
    public class NecroFleeSnakeTask : EAIBase
    {
        public const int Priority = 1;
        public const float FleeDistance = 20f;
        public const float FearSeconds = 4f;
        public const int RetargetTicks = 40;
        /// <summary>
        /// Scare sets this back to FleeSpeed, while ScareFrom replaces it with the caller's value.
        /// </summary>
        public float Speed = FleeSpeed;
        public const float FleeSpeed = 1.5f;

        /// <summary>
        /// This value is static, so every instance reads the same point. It is used only while
        /// HasThreat is false.
        /// </summary>
        public static Vector3 SnakePos;
        /// <summary>
        /// This is an absolute Time.time deadline that both CanExecute and Continue compare
        /// against.
        /// </summary>
        public float Until;
        public bool HasThreat;
        public Vector3 Threat;
        public EntityAlive ThreatEntity;    // цель, которую зомби забывает при выходе из задачи
        /// <summary>
        /// When this is positive, FarEnough compares squared distances: a value of 15 ends the task
        /// once the threat is more than 225 squared units away.
        /// </summary>
        public float FarDistance;           // убежал дальше - отцепился (0 - бежать всё время)
        private Vector3 targetPos;
        private int retargetTicks;

        /// <summary>
        /// These two fields are static, so they count alert sounds across all fleeing entities
        /// within one frame.
        /// </summary>
        private static int _alertFrame = -1;
        private static int _alertCount;
        public const int MaxAlertsPerFrame = 2; // иначе вопли 40 зомби оглушают

        public override void Init(EntityAlive _theEntity)
        {
            base.Init(_theEntity);
            MutexBits = 0b011; // действия 1 и 2, передвижение (4) и поиск пути (8) свободны
            executeDelay = 0.1f;
        }

        public override bool CanExecute()
        {
            // FindFleePos always returns true here; it is called for its side effect of setting
            // targetPos before Start runs.
            return Time.time < Until && !FarEnough() && FindFleePos();
        }

        public override void Start()
        {
            // The random start spreads out path requests when many entities start fleeing
            // together. A start value r makes the first path request happen on update max(r, 1),
            // because Update decrements before it checks.
            retargetTicks = theEntity.rand.RandomRange(0, 30);
            // Pending path requests from an earlier task are dropped so the old route is not
            // followed.
            PathFinderThread.Instance.RemovePathsFor(theEntity.entityId);
            // Не больше MaxAlertsPerFrame воплей за кадр
            if (_alertFrame != Time.frameCount)
            {
                // The counter resets on the first Start of each new frame.
                _alertFrame = Time.frameCount;
                _alertCount = 0;
            }
            // Because of short-circuiting, the counter only rises for entities that have an alert
            // sound. The third such entity in a frame still flees, just silently.
            if (theEntity.GetSoundAlert() != null && ++_alertCount <= MaxAlertsPerFrame)
                theEntity.PlayOneShot(theEntity.GetSoundAlert());
        }

        public override void Reset()
        {
            if (ThreatEntity != null)
            {
                // Dropping the threat as target when the task ends keeps the entity from
                // immediately turning back to attack it.
                ForgetNow(theEntity, ThreatEntity);
                ThreatEntity = null;
            }
            theEntity.moveHelper.Stop();
            theEntity.SetLookPosition(Vector3.zero);
        }

        public override bool Continue()
        {
            // Unlike CanExecute, this check does not recompute the escape point; the deadline and
            // distance alone keep the task running.
            return Time.time < Until && !theEntity.IsDead() && !FarEnough();
        }

        private float _diagTime;

        public override void Update()
        {
            PathEntity path = theEntity.navigator.getPath();
            // The reachability check only runs while a path exists.
            if (path != null)
                theEntity.moveHelper.CalcIfUnreachablePos();

            // The entity looks at a point 0.8 above the escape target rather than at the target
            // itself.
            theEntity.SetLookPosition(targetPos + Vector3.up * 0.8f);

            // Диагностика: жив ли маршрут и куда бежим
            if (Time.time > _diagTime)
            {
                // _diagTime is per instance, so each fleeing entity logs at most once every 3
                // seconds.
                _diagTime = Time.time + 3f;
                Debug.Log("[NecromancerTome] NecroFleeSnakeTask: " + theEntity.entityId + " поз "
                    + theEntity.position.ToString("F0") + " цель " + targetPos.ToString("F0")
                    + " путь " + (path != null ? path.NodeCountRemaining() + " узл." : "нет")
                    + " считается " + PathFinderThread.Instance.IsCalculatingPath(theEntity.entityId)
                    + " скор " + Speed.ToString("F2"));
            }

            // While a path is still being calculated the countdown keeps falling, so retargeting
            // happens on the first update after the calculation finishes.
            if (--retargetTicks > 0 || PathFinderThread.Instance.IsCalculatingPath(theEntity.entityId))
                return;
            retargetTicks = RetargetTicks;

            // The recompute is timed and logged only when it takes more than 3 ms.
            Stopwatch sw = Stopwatch.StartNew();
            FindFleePos();
            theEntity.FindPath(targetPos, Speed, true, this);
            if (sw.Elapsed.TotalMilliseconds > 3)
                Debug.Log("[NecromancerTome] NecroFleeSnakeTask: долгий перерасчёт у "
                    + theEntity.entityId + " - " + sw.Elapsed.TotalMilliseconds.ToString("F1") + " мс");
        }

        private bool FindFleePos()
        {
            // Only with a positive FarDistance does the task follow the threat as it moves.
            // Otherwise Threat stays at the position captured when ScareFrom was called.
            if (ThreatEntity != null && FarDistance > 0f)
                Threat = ThreatEntity.position; // убегает от текущего положения угрозы
            // Only the horizontal direction counts, so height differences do not tilt the escape
            // direction.
            Vector3 dir = theEntity.position - (HasThreat ? Threat : SnakePos);
            dir.y = 0f;
            // If the entity is within 0.1 of the point it is fleeing from, there is no usable
            // direction, so a random horizontal one is used.
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = Random.insideUnitSphere;
                dir.y = 0f;
            }
            // Точка в стороне от угрозы; если не нашлась - просто FleeDistance по направлению
            Vector3 escape = RandomPositionGenerator.CalcPositionInDirection(theEntity,
                theEntity.position, dir, FleeDistance, 60f);
            // A y of 0 is treated as no result. For example, an entity at (0,64,0) fleeing a
            // threat at (-3,64,0) falls back to (20,64,0).
            targetPos = escape.y != 0f ? escape : theEntity.position + dir.normalized * FleeDistance;
            // The point is then moved to a supporting block so the path target stands on something
            // solid.
            targetPos = theEntity.world.FindSupportingBlockPos(targetPos);
            return true;
        }

        // Продлить испуг, если задача уже есть
        public static bool Refresh(EntityAlive _e)
        {
            // This returns false when the entity has no AI manager or no flee task, meaning
            // nothing was extended.
            NecroFleeSnakeTask task = _e.aiManager?.tasks.GetTask<NecroFleeSnakeTask>();
            if (task == null)
            {
                return false;
            }
            // The deadline restarts from now instead of adding to the time left, and all other
            // fields keep their values.
            task.Until = Time.time + FearSeconds;
            return true;
        }

        // Испуг без конкретной угрозы: бежит от SnakePos
        public static void Scare(EntityAlive _e)
        {
            if (_e.aiManager == null)
            {
                return;
            }
            _e.ConditionalTriggerSleeperWakeUp(); // заодно будит спящих
            NecroFleeSnakeTask task = _e.aiManager.tasks.GetTask<NecroFleeSnakeTask>();
            if (task == null)
            {
                task = new NecroFleeSnakeTask();
                task.Init(_e);
                // The task is added only once per entity; later calls reuse it and just rewrite
                // its fields.
                _e.aiManager.tasks.AddTask(Priority, task);
                Debug.Log("[NecromancerTome] NecroFleeSnakeTask: зомби " + _e.entityId + " в ужасе");
            }
            // These lines clear every threat field, so settings from an earlier ScareFrom do not
            // carry over, and with FarDistance at 0 only the timer can end the flight.
            task.HasThreat = false;
            task.Speed = FleeSpeed;
            task.ThreatEntity = null;
            task.FarDistance = 0f;
            task.Until = Time.time + FearSeconds;
        }

        // Убежал от угрозы дальше FarDistance - задача заканчивается
        private bool FarEnough()
        {
            return FarDistance > 0f && ThreatEntity != null
                && (theEntity.position - ThreatEntity.position).sqrMagnitude > FarDistance * FarDistance;
        }

        public override string ToString()
        {
            return base.ToString() + ", flee to " + targetPos + ", " + (Until - Time.time).ToString("F1") + " s";
        }

        // Убегание от конкретной угрозы с заданной скоростью и дальностью
        public static void ScareFrom(EntityAlive _e, EntityAlive _threat, float _seconds, float _speed, float _farDistance = 0f)
        {
            if (_e.aiManager == null)
            {
                return;
            }
            _e.ConditionalTriggerSleeperWakeUp();
            NecroFleeSnakeTask task = _e.aiManager.tasks.GetTask<NecroFleeSnakeTask>();
            if (task == null)
            {
                task = new NecroFleeSnakeTask();
                task.Init(_e);
                _e.aiManager.tasks.AddTask(Priority, task);
            }
            task.HasThreat = true;
            // This is the threat's position at call time; FindFleePos refreshes it only while
            // FarDistance is positive.
            task.Threat = _threat.position;
            task.Speed = _speed;
            task.ThreatEntity = _threat;
            task.FarDistance = _farDistance;
            task.Until = Time.time + _seconds;
            // The threat is forgotten right away as well as in Reset, so the entity stops chasing
            // it during the flight too.
            ForgetNow(_e, _threat);
            AstarManager.Instance?.AddLocation(_e.position, 40);
            Debug.Log("[NecromancerTome] NecroFleeSnakeTask: зомби " + _e.entityId + " отрицание - бежит до "
                + _farDistance + " м (не дольше " + _seconds + " с), скор " + _speed);
        }

        // Снять цель атаки и мести, если это указанная сущность
        public static void ForgetNow(EntityAlive _e, EntityAlive _who)
        {
            // Targets are compared by reference, so only the given entity is cleared and any other
            // target is left as it is.
            if (_e.GetAttackTarget() == _who)
            {
                _e.SetAttackTarget(null, 0);
            }
            if (_e.GetRevengeTarget() == _who)
            {
                _e.SetRevengeTarget(null);
            }
        }
    }
}
