// Stand-in for TextMeshPro, the game's text package: texts with a sprite asset, the default sprite
// asset, and sprite assets whose character and glyph tables are linked by glyph index.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro {
    public abstract class TMP_Text : Graphic { public TMP_SpriteAsset spriteAsset { get; set; } }
    public class TextMeshPro : TMP_Text {}

    public static class TMP_Settings { public static TMP_SpriteAsset defaultSpriteAsset { get; set; } }

    public class TMP_SpriteAsset : Object {
        List<TMP_SpriteCharacter> m_SpriteCharacterTable = new List<TMP_SpriteCharacter>();
        List<TMP_SpriteGlyph> m_GlyphTable = new List<TMP_SpriteGlyph>();
        public Texture spriteSheet { get; set; }
        public Material material { get; set; }
        public List<TMP_SpriteCharacter> spriteCharacterTable { get { return m_SpriteCharacterTable; } }
        public List<TMP_SpriteGlyph> spriteGlyphTable { get { return m_GlyphTable; } }
        // Each character gets the first glyph of its index.
        public void UpdateLookupTables() {
            // This stub builds no lookup by unicode or by name, unlike TextMeshPro's own tables.
            Dictionary<uint, TMP_SpriteGlyph> glyphs = new Dictionary<uint, TMP_SpriteGlyph>();
            foreach (TMP_SpriteGlyph glyph in m_GlyphTable) if (!glyphs.ContainsKey(glyph.index)) glyphs.Add(glyph.index, glyph);
            foreach (TMP_SpriteCharacter character in m_SpriteCharacterTable) { TMP_SpriteGlyph glyph; if (glyphs.TryGetValue(character.glyphIndex, out glyph)) character.glyph = glyph; }
        }
    }

    public class TMP_SpriteCharacter {
        public uint unicode { get; set; }
        public uint glyphIndex { get; set; }
        public string name { get; set; }
        public float scale { get; set; } = 1f;
        public TMP_SpriteGlyph glyph { get; set; }
        public TMP_SpriteCharacter() {}
        /// <summary>
        /// The spriteAsset argument is ignored in this stub; TextMeshPro stores it as the
        /// character's textAsset.
        /// </summary>
        public TMP_SpriteCharacter(uint unicode, TMP_SpriteAsset spriteAsset, TMP_SpriteGlyph glyph) { this.unicode = unicode; this.glyph = glyph; glyphIndex = glyph.index; }
    }

    public class TMP_SpriteGlyph {
        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public float scale { get; set; }
        public int atlasIndex { get; set; }
        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex) { this.index = index; this.metrics = metrics; this.glyphRect = glyphRect; this.scale = scale; this.atlasIndex = atlasIndex; }
    }
}
