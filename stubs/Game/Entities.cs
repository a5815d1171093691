// Part of the stand-in for the host game: entities and players.
using UnityEngine;

public class Entity : MonoBehaviour
{
    public int entityId = -1;
    public World world;
    public Vector3 position;
    public Vector3 rotation;
    public bool IsDead() { return false; }
    public Vector3 GetPosition() { return position; }
}

public class EntityAlive : Entity { }
public class EntityPlayer : EntityAlive { }
public class EntityPlayerLocal : EntityPlayer { }
