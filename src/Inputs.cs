namespace RefinedSpectating;

using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

/// <summary>
/// LcInputActions makes each attributed property an action players can rebind in-game; the paths
/// given here are only the defaults.
/// </summary>
internal sealed class Inputs : LcInputActions
{
    /// <summary>
    /// Name is the label the rebinding menu shows for the action.
    /// </summary>
    [InputAction("<Mouse>/rightButton", Name = "Spectate previous", GamepadPath = "<Gamepad>/leftShoulder")]
    public InputAction Previous { get; set; }

    // Native Ship Leave vote. Keyboard is Space; the controller default is
    // North.
    [InputAction("<Keyboard>/space", Name = "Vote ship leave early (hold)", GamepadPath = "<Gamepad>/buttonNorth")]
    public InputAction VoteLeave { get; set; }

    // Spectator vision modes, rebindable in-game.
    [InputAction("<Keyboard>/f", Name = "Spectator vision", GamepadPath = "<Gamepad>/dpad/up")]
    public InputAction Vision { get; set; }

    // Flight. Separate action so it can't collide with Vision's bind.
    [InputAction("<Keyboard>/v", Name = "Freecam", GamepadPath = "<Gamepad>/dpad/down")]
    public InputAction Freecam { get; set; }

    // Up/down movement while flying.
    [InputAction("<Keyboard>/e", Name = "Freecam up", GamepadPath = "<Gamepad>/rightTrigger")]
    public InputAction FreecamUp { get; set; }

    /// <summary>
    /// The downward counterpart of Freecam up, with the opposite trigger.
    /// </summary>
    [InputAction("<Keyboard>/q", Name = "Freecam down", GamepadPath = "<Gamepad>/leftTrigger")]
    public InputAction FreecamDown { get; set; }
}
