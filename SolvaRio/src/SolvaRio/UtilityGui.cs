/*
 * Converts between the physical screen and a fixed reference canvas for IMGUI drawing, and cleans
 * numeric text input.
 */
using System;
using System.Linq;
using UnityEngine;

namespace SolvaRio;

internal static class UtilityGui
{
    internal static int Width => GraphicsSettings.ReferenceWidth;
    internal static int Height => GraphicsSettings.ReferenceHeight;
    /// <summary>
    /// Math.Max(1, …) stops a zero size from dividing by zero; for example, a 3840 width over a
    /// 1920 reference gives an x scale of 2.
    /// </summary>
    internal static Vector2 Scale(int width, int height, int referenceWidth, int referenceHeight) =>
        new((float)Math.Max(1, width) / Math.Max(1, referenceWidth), (float)Math.Max(1, height) / Math.Max(1, referenceHeight));
    internal static Vector2 ToCanvas(Vector2 physical, Vector2 scale) =>
        new(physical.x / scale.x, physical.y / scale.y);
    /// <summary>
    /// Input.mousePosition counts y from the bottom, so y is flipped to GUI's top-down axis before
    /// scaling.
    /// </summary>
    internal static Vector2 Mouse => ToCanvas(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y), Scale(Screen.width, Screen.height, Width, Height));
    internal static Matrix4x4 Begin()
    {
        var matrix = GUI.matrix;
        var scale = Scale(Screen.width, Screen.height, Width, Height);
        GUI.matrix = matrix * Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1));
        return matrix;
    }
    internal static string StackInput(string text)
    {
        var value = new string((text ?? "").Where(c => c >= '0' && c <= '9').ToArray());
        // Keeps only digits and caps the value at 30000: "12a3" gives "123", and a number too long
        // for int fails to parse and also gives "30000".
        return value.Length == 0 ? "" : int.TryParse(value, out var n) && n <= 30000 ? n.ToString() : "30000";
    }
}
