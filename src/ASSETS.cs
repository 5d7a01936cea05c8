/*
 * Static tables and a glyph-copy helper for the sprite replacement plugin: DisplayTargets lists
 * the game types, the methods to hook and the fields to read, and GlyphIndex copies a glyph table
 * while building a first-wins lookup by index.
 */
using System.Collections.Generic;

internal static class GlyphIndex {
    /// <summary>
    /// The dictionary and the copies list hold the same copy objects, so a glyph edited through the
    /// dictionary also changes in the list. A later copy whose index is already present stays in
    /// the list but is only counted in duplicates.
    /// </summary>
    internal static Dictionary<uint, T> CopyFirst<T>(IEnumerable<T> source, System.Func<T,uint> getIndex, System.Func<T,T> copyGlyph, out List<T> copies, out int duplicates) {
        copies = new List<T>(); Dictionary<uint,T> glyphs=new Dictionary<uint,T>(); duplicates=0;
        foreach (T original in source) { T copy=copyGlyph(original); copies.Add(copy); uint index=getIndex(copy); if (glyphs.ContainsKey(index)) duplicates++; else glyphs.Add(index, copy); }
        return glyphs;
    }
}

internal sealed class DisplayTarget {
    internal readonly string TypeName; internal readonly string[] Hooks, Members;
    internal DisplayTarget(string typeName, string[] hooks, params string[] members) { TypeName=typeName; Hooks=hooks; Members=members; }
}

internal static class DisplayTargets {
    internal static readonly DisplayTarget[] All = new DisplayTarget[] {
        new DisplayTarget("TruckScreenText", new string[] {"Awake","Start"}, "chatMessage", "textMesh"),
        new DisplayTarget("ShopKeeper", new string[] {"Awake","Start","DisplayEmoji"}, "textMesh"),
        new DisplayTarget("ExtractionPoint", new string[] {"Start","SetEmojiScreen"}, "emojiScreen", "grossUp"),
        new DisplayTarget("CosmeticShopMachine", new string[] {"Awake"}, "screenBaseIconTransform", "screenCosmeticTexts", "screenCosmeticTextsNew"),
        new DisplayTarget("CosmeticShopMachineAnimator", new string[] {"Awake"})
    };
}
