// Stand-in for Valheim's Hoverable, Interactable and IDoodadController interfaces (game stand-in; see README).
using UnityEngine;

/// <summary>Something that shows a text when the player looks at it (the plug-in's pilot names it; nothing here asks it).</summary>
public interface Hoverable
{
}

/// <summary>Something the player can use (E; alt = with Shift).</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

/// <summary>A thing the player steers (a ship's rudder): while it is set, the player's input goes to it.</summary>
public interface IDoodadController
{
    void OnUseStop(Player player);

    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);

    bool IsValid();
}
