/*
 * Requests a local lock on the target, always with 0 as the second argument.
 */
namespace NecromancerTome;

public static class LockRequestHelper
{
    public static void RequestLocal(ILockTarget _target)
    {
        LockManager.Instance.LockRequestLocal(_target, 0);
    }
}
