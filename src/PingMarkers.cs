using UnityEngine;
using Unity.Netcode;

namespace UtilityDrone;

// Draws ping markers on the HUD: a tinted diamond with a label and the distance,
// pinned to the screen edge when the point is off screen.
static class PingMarkers
{
    /// <summary>
    /// color indexes PingRules.ColorValues, whose entry gives red, green and blue.
    /// </summary>
    internal static Color Tint(int color, float alpha = 0.95f) => new(
        PingRules.ColorValues[color][0], PingRules.ColorValues[color][1], PingRules.ColorValues[color][2], alpha);

    internal static void Draw(Camera camera, Vector3 position, float distance, string text, int color)
    {
        var at = camera.WorldToViewportPoint(position);
        if (!Rules.Finite(at.x) || !Rules.Finite(at.y) || !Rules.Finite(at.z)) return;
        // Viewport Y runs up and GUI Y runs down, hence the flip.
        float x = at.x * Screen.width, y = (1f - at.y) * Screen.height;
        // Off screen, the marker is pinned at the screen edge in the direction
        // the point lies in.
        const float margin = 48f;
        var onScreen = at.z > 0f && x >= margin && x <= Screen.width - margin && y >= margin && y <= Screen.height - margin;
        if (!onScreen)
        {
            var center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            var dir = new Vector2(x, y) - center;
            // A point behind the camera projects mirrored, so it is flipped back.
            if (at.z <= 0f) dir = -dir; // behind the camera reads as the opposite side
            // A point dead centre has no direction, so it falls to the bottom edge.
            if (dir.sqrMagnitude < 1f) dir = Vector2.down;
            // Scale to the first screen wall this direction meets, margin in.
            float t = Mathf.Min((center.x - margin) / Mathf.Max(Mathf.Abs(dir.x), 0.001f),
                                (center.y - margin) / Mathf.Max(Mathf.Abs(dir.y), 0.001f));
            x = center.x + dir.x * t;
            y = center.y + dir.y * t;
        }

        // Built lazily because GUI.skin is only usable during OnGUI.
        label ??= new(GUI.skin.label)
        {
            alignment = TextAnchor.UpperCenter, fontSize = 14,
            fontStyle = FontStyle.Bold, richText = false, wordWrap = false
        };
        var prev = GUI.color;
        var tint = Tint(color);
        // A dark copy under the tinted diamond keeps it readable on bright backgrounds.
        Diamond(x + 1f, y + 1f, Shadow);
        Diamond(x, y, tint);
        var body = string.Format("{0}\n{1:0} m", text, distance);
        // Centred under the point, flipped above when there is nowhere to put it.
        var box = new Rect(x - 160f, y + 12f, 320f, 40f);
        if (box.yMax > Screen.height) box.y = y - 12f - box.height;
        GUI.color = Color.white; // style text colour interacts with GUI.color; draw it neutral
        // The style is shared, so its text colour is set before each of the two passes.
        label.normal.textColor = Shadow;
        GUI.Label(new Rect(box.x + 1f, box.y + 1f, box.width, box.height), body, label);
        label.normal.textColor = tint;
        GUI.Label(box, body, label);
        GUI.color = prev;
    }

    static void Diamond(float x, float y, Color color)
    {
        GUI.color = color;
        var m = GUI.matrix;
        // This rotates GUI.matrix, which is restored afterwards.
        GUIUtility.RotateAroundPivot(45f, new Vector2(x, y));
        // Four 3-pixel bars outline a 16-pixel square with a 5-pixel dot at its centre. Rotated
        // 45°, the square reads as a diamond.
        GUI.DrawTexture(new(x - 8f, y - 8f, 16f, 3f), Texture2D.whiteTexture);
        GUI.DrawTexture(new(x - 8f, y + 8f - 3f, 16f, 3f), Texture2D.whiteTexture);
        GUI.DrawTexture(new(x - 8f, y - 8f, 3f, 16f), Texture2D.whiteTexture);
        GUI.DrawTexture(new(x + 8f - 3f, y - 8f, 3f, 16f), Texture2D.whiteTexture);
        GUI.DrawTexture(new(x - 2.5f, y - 2.5f, 5f, 5f), Texture2D.whiteTexture);
        GUI.matrix = m;
    }

    static GUIStyle label;

    static readonly Color Shadow = new(0f, 0f, 0f, 0.65f);
}
