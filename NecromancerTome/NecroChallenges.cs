// ключи статистик испытаний и их начисление
namespace NecromancerTome
{
    public static class NecroChallenges
    {
        public const string PossessZombie = "necroStatPossessZombie";
        public const string PossessPet = "necroStatPossessPet";
        public const string LivingBomb = "necroStatLivingBomb";
        public const string SnakeKill = "necroStatSnakeKill";
        public const string MindPalace = "necroStatMindPalace";

        /// <summary>
        /// Credits _count (1 by default) to the challenge stat named by _stat, such as SnakeKill.
        /// Nothing happens when QuestEventManager.Current is null.
        /// </summary>
        public static void Award(string _stat, int _count = 1)
        {
            QuestEventManager.Current?.ChallengeAwardCredited(_stat, _count);
        }
    }
}
