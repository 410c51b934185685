// Stand-in-only (game stand-in): the game's layer numbers the plugin's masks and name lookups use,
// registered by name in the engine stand-in's layer table.
using UnityEngine;

public static class GameLayers
{
    public const int Default = 0;
    public const int Player = 3;
    public const int Props = 6;
    public const int Room = 8;
    public const int InteractableObject = 9;
    public const int Colliders = 11;
    public const int PhysicsObject = 12;
    public const int Triggers = 13;
    public const int Enemies = 19;
    public const int PlayerRagdoll = 20;
    public const int ScanNode = 22;
    public const int Terrain = 25;
    public const int Railing = 28;

    // Default, Room and Colliders: the mask the game casts blood and decals against.
    public const int CollidersAndRoomMaskAndDefault = (1 << Default) | (1 << Room) | (1 << Colliders);

    // Room, Colliders and Railing: what a dropped item lands on.
    public const int ItemFallMask = (1 << Room) | (1 << Colliders) | (1 << Railing);

    public static void Register()
    {
        LayerMask.SetLayerName(Player, "Player");
        LayerMask.SetLayerName(Props, "Props");
        LayerMask.SetLayerName(Room, "Room");
        LayerMask.SetLayerName(InteractableObject, "InteractableObject");
        LayerMask.SetLayerName(Colliders, "Colliders");
        LayerMask.SetLayerName(PhysicsObject, "PhysicsObject");
        LayerMask.SetLayerName(Triggers, "Triggers");
        LayerMask.SetLayerName(Enemies, "Enemies");
        LayerMask.SetLayerName(PlayerRagdoll, "PlayerRagdoll");
        LayerMask.SetLayerName(ScanNode, "ScanNode");
        LayerMask.SetLayerName(Terrain, "Terrain");
        LayerMask.SetLayerName(Railing, "Railing");
    }
}
