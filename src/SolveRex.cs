/*
 * A BepInEx plugin that loads replacement artwork PNGs from its own folder and adds a Harmony
 * postfix to each listed game method. Each postfix passes the game component to BindContext, which
 * reads the listed fields. It gives every TextMeshPro text it finds a cached clone of its sprite
 * asset, whose enlarged atlas has 128-pixel tiles drawn over face, eye, mouth and hand sprites,
 * and it gives matching portrait materials one shared face texture. The original sprite assets and
 * material arrays are recorded so OnDestroy can put them back, and each created object is kept in
 * owned so it can be destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.TextCore;
using UnityEngine.UI;

[BepInPlugin("local.solverex", "SolveRex", "0.1.6")]
public sealed class SolveRex : BaseUnityPlugin {
    /// <summary>
    /// Cell numbers in the 4x4 hand sheet; cells 14 and 15 are taken from the separate 2x1
    /// box-hands sheet instead (see WriteTile).
    /// </summary>
    static readonly Dictionary<string, int> HandCells = new Dictionary<string, int>(StringComparer.Ordinal) {
        {"thumbsup",0},{"thumbsup2",1},{"thumbsdown",2},{"thumbsdown2",3},{"pointright",4},{"pointleft",5},{"point",6},{"fist",7},{"wave",8},{"finger_wag",9},{"pray",10},{"deal",11},{"give_left",12},{"give_right",13},{"box_left",14},{"box_right",15}
    };
    /// <summary>
    /// Cell numbers in the 7x7 face sheet, counted left to right from the top row; several names
    /// share one cell, such as the four that map to 47.
    /// </summary>
    static readonly Dictionary<string, int> FaceCells = new Dictionary<string, int>(StringComparer.Ordinal) {
        {":P",0},{":D",1},{":O",2},{"angry",3},{":|",4},{":)",5},{":/",6},{"blush",7},{";)",8},{":'(",9},{"hush",10},{"dead",11},{"hearteyes",12},{"think",13},{"cryinglaughing",14},{"creepycrying",15},{"sleep",16},{"yawn",17},{"nap",18},{"speechless",19},
        {"shades",20},{"fedup",21},{"horror",22},{":(" ,23},{"mellow",24},{"poopeyes",25},{"moneyeyes",26},{"pleading",27},{"blush_smile",28},{"dry",29},{"smh",30},{"disappointed",31},{"kiss",32},{"weary",33},{"clown",34},{"disappointed2",35},
        {"evil_smile",36},{"dead_clown",37},{"scared",38},{"slight_smile",39},{"void",40},{"ghost",46},{"skull",47},{"deathhead",47},{"headman",47},{"headman2",47},{"dorment",18},{"empty",19}
    };
    /// <summary>
    /// Looked up only when no face entry matches; the cell is cropped to the eye box in WriteTile.
    /// </summary>
    static readonly Dictionary<string, int> EyeCells = new Dictionary<string, int> (StringComparer.Ordinal) { {"eyesright",41},{"eyesleft",41},{"eye",42},{"eyecry",9},{"eyeblank",48},{"eyesmall",48},{"eyeheart",12},{"eyeclosed",16},{"eyedead",11},{"realistic_eye",41},{"void_eye",40},{"weird_eye",42} };
    /// <summary>
    /// Looked up after EyeCells; the cell is cropped to the mouth box in WriteTile.
    /// </summary>
    static readonly Dictionary<string, int> MouthCells = new Dictionary<string, int> (StringComparer.Ordinal) { {"mouthsmile",5},{"mouthhappy",1},{"mouthsad",23},{"mouthsurprised",2},{"mouth",4},{"nasty_lips",43},{"evil_mouth",44},{"weird_mouth",45} };
    /// <summary>
    /// Lets the static Harmony postfix reach the live plugin; cleared in OnDestroy.
    /// </summary>
    static SolveRex instance;
    Harmony harmony;
    Texture2D faces, hands, boxHands, creepyFace;
    ConfigEntry<bool> enabledSetting, featuresSetting, handsSetting;
    /// <summary>
    /// Keyed by the source sprite asset's instance ID. The value is the source itself when
    /// BuildAtlas judged it unsuitable, so that check runs once per asset.
    /// </summary>
    readonly Dictionary<int, TMP_SpriteAsset> clones = new Dictionary<int, TMP_SpriteAsset>();
    readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    /// <summary>
    /// Holds the text's own sprite asset, which may be null when it used the TMP default, so
    /// OnDestroy restores exactly the earlier state.
    /// </summary>
    readonly Dictionary<TMP_Text, TMP_SpriteAsset> originals = new Dictionary<TMP_Text, TMP_SpriteAsset>();
    readonly Dictionary<Renderer, Material[]> originalRendererMaterials = new Dictionary<Renderer, Material[]>();
    /// <summary>
    /// Instance IDs of sprite assets whose clone build threw, so they are never retried.
    /// </summary>
    readonly HashSet<int> failures = new HashSet<int>();
    /// <summary>
    /// Resolved fields per game type, filled in Awake and read on every hooked call.
    /// </summary>
    readonly Dictionary<Type, FieldInfo[]> displayFields = new Dictionary<Type, FieldInfo[]>();

    /// <summary>
    /// With the plugin disabled it returns before any texture loads, so faces stays null and
    /// BindContext does nothing. Any load or patch error also sets faces to null, with the same
    /// effect.
    /// </summary>
    void Awake() {
        instance = this;
        enabledSetting = Config.Bind("General", "Enabled", true, "Enable the cosmetic replacements. Restart after changing.");
        featuresSetting = Config.Bind("General", "ReplaceFaceParts", true, "Also replace the individual eyes and mouths in Taxman's composite faces. Restart after changing.");
        handsSetting = Config.Bind("General", "ReplaceHandSigns", true, "Use hand gestures matching Talvarel's skin tone on supported displays. Restart after changing.");
        if (!enabledSetting.Value) return;
        string png = Path.Combine(Path.GetDirectoryName(Info.Location), "talvarel-expressions.png");
        faces = new Texture2D(2,2,TextureFormat.RGBA32,false);
        try {
            // The false argument keeps the texture readable, which GetPixelBilinear in WriteTile
            // needs.
            if (!ImageConversion.LoadImage(faces, File.ReadAllBytes(png), false)) throw new InvalidDataException("Invalid face PNG");
            owned.Add(faces);
            // Hand sheets load only when the setting is on; BuildAtlas also checks hands for null
            // before using hand cells.
            if (handsSetting.Value) {
                hands = new Texture2D(2,2,TextureFormat.RGBA32,false); owned.Add(hands);
                string pngFile = Path.Combine(Path.GetDirectoryName(Info.Location), "talvarel-hands.png");
                if (!ImageConversion.LoadImage(hands, File.ReadAllBytes(pngFile), false)) throw new InvalidDataException("Invalid hands PNG");
                boxHands = new Texture2D(2,2,TextureFormat.RGBA32,false); owned.Add(boxHands);
                string boxFile = Path.Combine(Path.GetDirectoryName(Info.Location), "talvarel-box-hands.png");
                if (!ImageConversion.LoadImage(boxHands, File.ReadAllBytes(boxFile), false)) throw new InvalidDataException("Invalid box hands PNG");
            }
            harmony = new Harmony("local.solverex");
            int patched = 0;
            foreach (DisplayTarget target in DisplayTargets.All) {
                Type type = AccessTools.TypeByName(target.TypeName);
                if (type == null) { Logger.LogWarning("Game type missing: " + target.TypeName); continue; }
                List<FieldInfo> fields = new List<FieldInfo>();
                foreach (string member in target.Members) {
                    // Field names that are not found are skipped, so a type can end up with an
                    // empty field array.
                    FieldInfo field = type.GetField(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null) fields.Add(field);
                }
                displayFields.Add(type, fields.ToArray());
                foreach (string hook in target.Hooks) {
                    MethodInfo method = AccessTools.DeclaredMethod(type, hook);
                    if (method == null) continue;
                    // A method named in Hooks that the type does not declare is skipped rather
                    // than treated as an error.
                    harmony.Patch(method, postfix: new HarmonyMethod(typeof(SolveRex), "AfterContext"));
                    patched++;
                }
            }
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            Logger.LogInfo("SolveRex loaded; " + patched + " hooks. Generated satirical artwork.");
        } catch (Exception ex) { Logger.LogError("SolveRex could not initialize: " + ex); faces=null; }
    }

    /// <summary>
    /// Harmony fills __instance with the patched object; the postfix is static, so it forwards
    /// through instance.
    /// </summary>
    static void AfterContext(Component __instance) { if (instance != null) instance.BindContext(__instance); }

    /// <summary>
    /// Destroyed Unity objects compare equal to null, so their entries are collected first and
    /// removed afterwards, because removing during enumeration would throw.
    /// </summary>
    void OnSceneUnloaded(Scene scene) {
        List<TMP_Text> deadTexts = new List<TMP_Text>();
        foreach (var item in originals) if (item.Key == null) deadTexts.Add(item.Key);
        foreach (TMP_Text text in deadTexts) originals.Remove(text);
        List<Renderer> deadRenderers = new List<Renderer>();
        foreach (var item in originalRendererMaterials) if (item.Key == null) deadRenderers.Add(item.Key);
        foreach (Renderer renderer in deadRenderers) originalRendererMaterials.Remove(renderer);
    }

    /// <summary>
    /// Runs after every hooked method, so it can see the same component many times; BindText and
    /// BindPortraitRenderer return early on objects they have already handled.
    /// </summary>
    void BindContext(Component context) {
        if (!enabledSetting.Value || faces==null) return;
        Type type = context.GetType();
        string typeName = type.Name;
        if (typeName == "CosmeticShopMachine") BindCosmeticIcon(context);
        FieldInfo[] fields;
        // CosmeticShopMachineAnimator has no members, so its hook only reaches this point and
        // returns.
        if (!displayFields.TryGetValue(type, out fields)) return;
        for (int i = 0; i < fields.Length; i++) {
            FieldInfo field = fields[i]; object value = field.GetValue(context);
            TMP_Text text = value as TMP_Text;
            if (text != null) BindText(text, typeName);
            else if (typeName=="ExtractionPoint" && field.Name=="grossUp" && value is GameObject) BindPortraitRenderer(((GameObject)value).GetComponent<MeshRenderer>(), "Taxman Grossup Material", "ExtractionPoint/grossUp");
            else if (value is System.Collections.IEnumerable) foreach (object item in (System.Collections.IEnumerable)value) BindText(item as TMP_Text, typeName);
        }
    }

    void BindCosmeticIcon(Component context) {
        // The icon is found by child path, not by a listed field.
        Transform icon = context.transform.Find("Screen/Base Icon/Icon");
        if (icon == null) return;
        BindPortraitRenderer(icon.GetComponent<MeshRenderer>(), "Cosmetic Shop Machine - Screen Icon - Taxman", "CosmeticShopMachine/Screen/Base Icon/Icon");
    }

    /// <summary>
    /// Each renderer is handled at most once. A renderer with no material matching the prefix is
    /// not recorded, so a later call checks it again.
    /// </summary>
    void BindPortraitRenderer(Renderer renderer, string materialPrefix, string contextName) {
        if (renderer == null || originalRendererMaterials.ContainsKey(renderer)) return;
        Material[] originalMaterials = renderer.sharedMaterials;
        // Only matched slots change; the others keep their original shared materials.
        Material[] replacementMaterials = (Material[])originalMaterials.Clone();
        bool patched = false;
        for (int m = 0; m < originalMaterials.Length; m++) {
            Material original = originalMaterials[m];
            if (original == null || !original.name.StartsWith(materialPrefix, StringComparison.Ordinal)) continue;
            // Built lazily and shared by every portrait: a 256-pixel tile of face cell 15 sampled
            // at full size (part 0).
            if (creepyFace == null) {
                creepyFace = new Texture2D(256,256,TextureFormat.RGBA32,false); owned.Add(creepyFace); creepyFace.name = "SolveRex_CreepyPortrait";
                creepyFace.wrapMode = TextureWrapMode.Clamp; creepyFace.filterMode = FilterMode.Bilinear;
                WriteTile(creepyFace,0,0,256,FaceCells["creepycrying"],0);
                creepyFace.Apply(false,true);
            }
            // A copy of the material is edited, so the game's shared material stays unchanged for
            // restoring.
            Material replacement = new Material(original); owned.Add(replacement); replacement.name = "SolveRex_" + original.name;
            replacement.mainTexture=creepyFace; replacement.mainTextureScale=Vector2.one; replacement.mainTextureOffset=Vector2.zero;
            replacementMaterials[m]=replacement; patched=true;
        }
        if (!patched) return;
        // Recorded before the assignment so OnDestroy can reinstate the original array.
        originalRendererMaterials.Add(renderer, originalMaterials);
        renderer.sharedMaterials = replacementMaterials;
        Logger.LogInfo("Attached Talvarel creepycrying portrait to " + contextName + ".");
    }

    void BindText(TMP_Text text, string contextName) {
        if (text == null) return;
        TMP_SpriteAsset sprite = text.spriteAsset;
        // A text with no sprite asset of its own is switched to a clone of the TMP default asset.
        TMP_SpriteAsset source = sprite != null ? sprite : TMP_Settings.defaultSpriteAsset;
        // Clone names start with "SolveRex_", so a text that already uses a clone is left alone.
        if (source == null || source.name.StartsWith("SolveRex_", StringComparison.Ordinal)) return;
        int key = source.GetInstanceID(); if (failures.Contains(key)) return;
        TMP_SpriteAsset clone;
        if (!clones.TryGetValue(key, out clone)) { try { clone = BuildAtlas(source); clones.Add(key, clone); } catch(Exception ex){ failures.Add(key); Logger.LogError("Cannot replace sprite asset "+source.name+": "+ex); return; } }
        // BuildAtlas returns the source itself when the asset lacks a sheet or has fewer than 5
        // face names.
        if (clone == source) return;
        // Only the first seen original is kept, so rebinding never records a clone as the
        // original.
        if (!originals.ContainsKey(text)) originals.Add(text, sprite);
        text.spriteAsset = clone; text.SetAllDirty(); Logger.LogInfo("Attached replacement to "+contextName+"/"+text.name+" using "+source.name+".");
    }

    TMP_SpriteAsset BuildAtlas(TMP_SpriteAsset source) {
        // A sprite asset is accepted only if it has a sprite sheet and at least 5 character names
        // found in FaceCells.
        if (source.spriteSheet==null) return source;
        int found=0; foreach (TMP_SpriteCharacter character in source.spriteCharacterTable) if (FaceCells.ContainsKey(character.name)) found++;
        if (found<5) return source;
        // Room for 7 tile columns of 128 pixels is added to the right of the old sheet, and the
        // height allows at least 10 rows. For example, a 1024x1024 sheet gives width
        // NextPowerOfTwo(1920) = 2048 and height NextPowerOfTwo(1280) = 2048.
        Texture oldTexture = source.spriteSheet; int width=Mathf.NextPowerOfTwo(oldTexture.width+7*128); int height=Mathf.NextPowerOfTwo(Mathf.Max(oldTexture.height,10*128));
        if (width>SystemInfo.maxTextureSize || height>SystemInfo.maxTextureSize) throw new InvalidOperationException("Atlas exceeds GPU texture limit");
        Texture2D atlas = new Texture2D(width,height,TextureFormat.RGBA32,false); owned.Add(atlas); atlas.name="SolveRex_"+source.name; atlas.filterMode=FilterMode.Bilinear; atlas.wrapMode=TextureWrapMode.Clamp;
        // SetPixels32 with a fresh zeroed array clears the atlas to transparent.
        atlas.SetPixels32(new Color32[width*height]); RenderTexture previous=RenderTexture.active; RenderTexture temp=RenderTexture.GetTemporary(oldTexture.width,oldTexture.height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.Default);
        // The old sheet is copied through a render target and ReadPixels into the lower-left
        // corner, so it does not need to be CPU-readable. The finally block restores the active
        // render target and releases the temporary one even when a step throws.
        try { Graphics.Blit(oldTexture,temp); RenderTexture.active=temp; atlas.ReadPixels(new Rect(0,0,oldTexture.width,oldTexture.height),0,0,false); }
        finally { RenderTexture.active=previous; RenderTexture.ReleaseTemporary(temp); }
        // The asset and its material are both copied, so the source asset's atlas binding stays
        // unchanged.
        TMP_SpriteAsset clone = UnityEngine.Object.Instantiate(source); owned.Add(clone); clone.name="SolveRex_"+source.name; clone.spriteSheet=atlas; clone.material=new Material(source.material); owned.Add(clone.material);
        // Rebind is given every texture property name of the copied material, a getter, the old
        // sheet, the new atlas and a setter. A zero result is treated as failure.
        int bound = AtlasTextureSlots.Rebind<Texture>(clone.material.GetTexturePropertyNames(), delegate(string property){ return clone.material.GetTexture(property); }, oldTexture, atlas, delegate(string property, Texture texture){ clone.material.SetTexture(property,texture); });
        if (bound == 0) throw new InvalidOperationException("No shader texture property references the sprite sheet: "+source.name);
        // These shader floats are updated only where the shader declares them, to match the new
        // atlas size.
        if (clone.material.HasProperty("_TextureWidth")) clone.material.SetFloat("_TextureWidth",width); if (clone.material.HasProperty("_TextureHeight")) clone.material.SetFloat("_TextureHeight",height);
        // Glyphs are copied so that moving a glyph rect never touches the source asset; oldGlyphs
        // becomes the clone's glyph table.
        List<TMP_SpriteGlyph> oldGlyphs; int duplicateGlyphIndices; Dictionary<uint, TMP_SpriteGlyph> glyphs=GlyphIndex.CopyFirst(source.spriteGlyphTable, delegate(TMP_SpriteGlyph glyph){ return glyph.index; }, delegate(TMP_SpriteGlyph glyph){ return new TMP_SpriteGlyph(glyph.index,glyph.metrics,glyph.glyphRect,glyph.scale,glyph.atlasIndex); }, out oldGlyphs, out duplicateGlyphIndices);
        if (duplicateGlyphIndices>0) Logger.LogInfo("Preserved "+duplicateGlyphIndices+" duplicate glyph IDs in "+source.name+"; first entry wins, matching TextMeshPro.");
        List<TMP_SpriteCharacter> characters = new List<TMP_SpriteCharacter>(); int slot=0; HashSet<uint> patchedGlyphs = new HashSet<uint>();
        // A character whose glyph index has no glyph is copied as-is without a glyph; the others
        // are rebuilt against the clone and the copied glyph.
        foreach (TMP_SpriteCharacter character in source.spriteCharacterTable) { if (character==null) continue; TMP_SpriteGlyph glyph; if (!glyphs.TryGetValue(character.glyphIndex, out glyph)) { TMP_SpriteCharacter copy = new TMP_SpriteCharacter(); copy.unicode=character.unicode; copy.glyphIndex=character.glyphIndex; copy.name=character.name; copy.scale=character.scale; characters.Add(copy); continue; } TMP_SpriteCharacter mapped = new TMP_SpriteCharacter(character.unicode, clone, glyph); mapped.name=character.name; mapped.scale=character.scale; characters.Add(mapped);
            // Lookup order is face, then eye (part 1), then mouth (part 2), then hand (part 3);
            // eyes and mouths are skipped when ReplaceFaceParts is off.
            int cell; int part = 0; bool hasCell = FaceCells.TryGetValue(character.name, out cell); if (!hasCell && featuresSetting.Value) { hasCell = EyeCells.TryGetValue(character.name, out cell); if (hasCell) part=1; } if (!hasCell && featuresSetting.Value) { hasCell = MouthCells.TryGetValue(character.name, out cell); if (hasCell) part=2; } if (!hasCell && handsSetting.Value && hands!=null) { hasCell = HandCells.TryGetValue(character.name,out cell); if (hasCell) part=3; }
            // patchedGlyphs makes the first character naming a shared glyph decide its tile. Slot
            // 9, for example, goes to column 2, row 1: x = sheet width + 256, y = 128. A height of
            // 1280 fits 70 tiles before this throws.
            if (hasCell && patchedGlyphs.Add(glyph.index)) { int x=source.spriteSheet.width+(slot%7)*128; int y=(slot/7)*128; if (y+128>height) throw new InvalidOperationException("Too many replacement glyphs"); WriteTile(atlas,x,y,128,cell,part); glyph.glyphRect=new GlyphRect(x,y,128,128); slot++; }
        }
        // The glyph table field name differs between TMP versions, so both names are tried. Apply
        // with true uploads the atlas and drops its CPU copy, so no tile can be written after
        // this.
        FieldInfo glyphField=AccessTools.Field(typeof(TMP_SpriteAsset),"m_GlyphTable") ?? AccessTools.Field(typeof(TMP_SpriteAsset),"m_SpriteGlyphTable"); if (glyphField==null) throw new MissingFieldException("TMP sprite glyph table"); glyphField.SetValue(clone,oldGlyphs); AccessTools.Field(typeof(TMP_SpriteAsset),"m_SpriteCharacterTable").SetValue(clone,characters); clone.UpdateLookupTables(); atlas.Apply(false,true); Logger.LogInfo("Patched "+slot+" face/feature/hand sprites in "+source.name+"; rebound "+bound+" atlas texture properties."); return clone;
    }

    /// <summary>
    /// Samples one cell of a sheet into a size-by-size block of the atlas.
    /// </summary>
    void WriteTile(Texture2D atlas, int x, int y, int size, int cell, int part) {
        // Hand cells 14 and 15 become cells 0 and 1 of the 2x1 box-hands sheet.
        bool compactHand = part==3 && cell>=14;
        int columns = compactHand ? 2 : (part==3 ? 4 : 7), rows = compactHand ? 1 : columns;
        Texture2D source = part==3 ? hands : faces;
        if (compactHand) { source=boxHands; cell-=14; }
        // Rows are counted from the top, but texture coordinates start at the bottom. Face cell
        // 15, for example, gives column 1/7 and row (6-2)/7 = 4/7.
        float column = ((float)(cell%columns))/columns, row=((float)(rows-1-(cell/columns)))/rows;
        // These boxes are fractions of one cell: part 1 crops the eye area, part 2 the mouth area,
        // and other parts use the whole cell.
        Rect box = part==1 ? new Rect(.23f,.43f,.29f,.25f) : (part==2 ? new Rect(.28f,.09f,.47f,.28f) : new Rect(0f,0f,1f,1f));
        Color[] pixels=new Color[size*size];
        // Sampling at pixel centres avoids edge bleed. For eyes and mouths, alpha fades over an
        // ellipse: fully opaque while dx²+dy² is at most 0.9, and zero from 1 outward.
        for (int py=0; py<size; py++) for (int px=0; px<size; px++) { float lx=(px+.5f)/size, ly=(py+.5f)/size; Color color=source.GetPixelBilinear(column+(box.x+lx*box.width)/columns, row+(box.y+ly*box.height)/rows); if (part==1 || part==2) { float dx=(lx-.5f)*2f, dy=(ly-.5f)*2f; color.a*=Mathf.Clamp01((1f-dx*dx-dy*dy)*10f); } pixels[py*size+px]=color; }
        atlas.SetPixels(x,y,size,size,pixels);
    }

    /// <summary>
    /// Undoes the plugin's changes in order: unhooks, restores sprite assets and materials on
    /// objects that still exist, then destroys the created objects newest first.
    /// </summary>
    void OnDestroy() {
        SceneManager.sceneUnloaded -= OnSceneUnloaded;
        if (harmony!=null) harmony.UnpatchSelf();
        foreach (var item in originals) if (item.Key!=null) { item.Key.spriteAsset=item.Value; item.Key.SetAllDirty(); }
        foreach (var item in originalRendererMaterials) if (item.Key!=null) item.Key.sharedMaterials=item.Value;
        for (int i=owned.Count-1; i>=0; i--) if (owned[i]!=null) Destroy(owned[i]);
        if (instance==this) instance=null;
    }
}
