/*
 * The stone wheel: while the wheel key is held with a gauntlet that has stones, the mouse moves a
 * pointer from the wheel's centre, and letting the key go selects the ability it points at. The
 * six stones sit clockwise from the top and the Infinity Burst in the centre.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace InfinityStones;

internal sealed class StoneWheel
{
    // The wheel's radius on screen, in pixels; the pointer is kept within it.
    private const float Radius = 170f;
    private Gauntlet? gauntlet;
    private Vector2 pointer;
    private int picked = -1;
    private GUIStyle? style;
    private Texture2D? background;

    private bool IsOpen => gauntlet;

    /// <summary>
    /// Returns true while the wheel uses this frame's input, including the frame the key is let
    /// go, when the pointed ability is selected.
    /// </summary>
    internal bool Handle(Gauntlet held, KeyControl key)
    {
        if (key is not { isPressed: true } || !held.HasStones)
        {
            if (!IsOpen) return false;
            // A wheel opened on another gauntlet, or closed because its stones are gone, selects
            // nothing.
            if (gauntlet == held && key is not { isPressed: true }) held.Select(picked);
            Cancel();
            return true;
        }
        if (gauntlet != held)
        {
            gauntlet = held;
            pointer = Vector2.zero;
        }
        if (Mouse.current is { } mouse) pointer += mouse.delta.ReadValue();
        if (pointer.magnitude > Radius) pointer = pointer / pointer.magnitude * Radius;
        picked = GauntletAbilities.WheelIndex(pointer.x / Radius, pointer.y / Radius);
        return true;
    }

    internal void Cancel()
    {
        gauntlet = null;
        picked = -1;
    }

    internal void Draw(Key key)
    {
        if (!IsOpen || Event.current.type != EventType.Repaint) return;
        background ??= new Texture2D(1, 1);
        style ??= new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 16, richText = true };
        style.normal.background = background;
        var center = new Vector2(Screen.width / 2f, Screen.height / 2f);
        for (int index = 0; index <= GauntletAbilities.Burst; index++)
        {
            // Stone n sits n × 60° clockwise from the top; the Burst sits in the centre.
            var angle = index * 2f * Mathf.PI / GauntletAbilities.StoneCount;
            var position = index == GauntletAbilities.Burst ? center
                : center + new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle)) * Radius;
            var text = Gauntlet.AbilityName(index);
            if (index == 0 || index == GauntletAbilities.Burst)
                text += $"\n{gauntlet!.GetDamagePreview(index == GauntletAbilities.Burst)} damage";
            if (index == picked) text = $"> {text} <";
            var color = Gauntlet.AbilityColor(index);
            style.normal.textColor = gauntlet!.CanSelect(index) ? color : color * 0.35f;
            GUI.Box(new Rect(position.x - 80f, position.y - 24f, 160f, 48f), text, style);
        }
        style.normal.textColor = Color.white;
        GUI.Box(new Rect(center.x - 140f, center.y + Radius + 40f, 280f, 30f), $"Release {key} to select", style);
    }

    internal void Dispose()
    {
        if (background) Object.Destroy(background);
        background = null;
        style = null;
    }
}
