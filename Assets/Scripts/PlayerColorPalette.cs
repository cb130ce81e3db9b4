using UnityEngine;

// Палитра цветов игроков: ColorId — индекс в Names/UnityColors.
public static class PlayerColorPalette
{
    /// <summary>
    /// ColorId indexes both Names and UnityColors, so the two arrays must keep the same length and
    /// order.
    /// </summary>
    public static readonly string[] Names = { "Red", "Blue", "Green", "Yellow", "Purple", "Orange", "Cyan", "White" };

    public static readonly Color[] UnityColors =
    {
        new Color(0.86f, 0.20f, 0.18f),
        new Color(0.20f, 0.42f, 0.90f),
        new Color(0.22f, 0.72f, 0.30f),
        new Color(0.95f, 0.82f, 0.20f),
        new Color(0.58f, 0.30f, 0.80f),
        new Color(0.95f, 0.55f, 0.15f),
        new Color(0.25f, 0.80f, 0.85f),
        new Color(0.92f, 0.92f, 0.92f),
    };

    // Цвет без владельца (нейтральные юниты, неизвестный цвет).
    public static readonly Color NeutralColor = new Color(0.6f, 0.6f, 0.6f);

    // "Random" и неизвестные имена — без цвета (-1).
    public static int NameToId(string colorName)
    {
        // The match ignores case, so "red" gives 0.
        for (int i = 0; i < Names.Length; i++)
            if (string.Equals(Names[i], colorName, System.StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    public static string IdToName(int colorId)
    {
        // -1 or any out-of-range id becomes "Random", which NameToId maps back to -1.
        return colorId >= 0 && colorId < Names.Length ? Names[colorId] : "Random";
    }

    public static Color GetUnityColor(int colorId)
    {
        // Out-of-range ids, -1 included, fall back to the neutral grey.
        return colorId >= 0 && colorId < UnityColors.Length ? UnityColors[colorId] : NeutralColor;
    }
}
