/*
 * Runs the SolveRex plugin as xUnit facts against the engine classes here. Each test loads the
 * plugin onto a DontDestroyOnLoad manager, builds inactive displays, wires their fields, activates
 * them and sends their messages. It then checks sprite assets, atlas pixels, portrait materials,
 * Harmony patches and log lines. The constructor sends console output into log, installs a fresh
 * default emoji asset and writes the three PNG sheets beside the plugin assembly, so every test
 * begins from the same files. Dispose destroys the manager, which runs the plugin's OnDestroy, and
 * deletes the config file. All tests share the console, Harmony and those files, so parallel runs
 * are turned off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.TextCore;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the plugin as the host does. The sheets that it loads hold their own coordinates
// in each pixel: red is x, green is y, blue tells the sheet.
public sealed class SolveRexTests : IDisposable {
    /// <summary>
    /// The SolveRex assembly's folder; the sheets are written here, and a broken one here stops the
    /// plugin from loading.
    /// </summary>
    static readonly string PluginFolder = Path.GetDirectoryName(typeof(SolveRex).Assembly.Location);
    /// <summary>
    /// The path the plugin base class builds from the GUID local.solverex. Dispose deletes it, so a
    /// value written by one test never reaches the next.
    /// </summary>
    static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "local.solverex.cfg");
    /// <summary>
    /// Eleven names, and Asset gives name i glyph index i at x = i, so skull is glyph 9 and heart
    /// is glyph 10.
    /// </summary>
    static readonly string[] Names = { ":P", ":D", ":O", "angry", ":|", "eye", "mouthsad", "wave", "box_right", "skull", "heart" };
    /// <summary>
    /// Blue-channel ids written into each sheet, so a sampled colour shows which sheet it came
    /// from.
    /// </summary>
    const int Faces = 0, Hands = 100, Box = 200;
    /// <summary>
    /// AssertTile reads pixel 64 of a 128-pixel tile, whose centre lies at 64.5 / 128 = 0.5039 of
    /// the tile's width.
    /// </summary>
    const float Mid = 64.5f / 128;
    readonly StringWriter log = new StringWriter();
    GameObject manager;

    public SolveRexTests() {
        // Output must be captured before the plugin loads, since its log source writes to the
        // console.
        Console.SetOut(log); TMP_Settings.defaultSpriteAsset = Asset(true, Names);
        // As the expected u and v below show, the expressions sheet holds 7 x 7 cells, the hands
        // sheet 4 x 4, and the box sheet two cells side by side.
        WriteSheet("talvarel-expressions.png", 56, 56, Faces); WriteSheet("talvarel-hands.png", 32, 32, Hands); WriteSheet("talvarel-box-hands.png", 16, 8, Box);
    }

    /// <summary>
    /// Destroying the manager runs the plugin's OnDestroy, which restores assets and unpatches (as
    /// QuitRestoresAndCleansUp shows), so no patch outlives a test.
    /// </summary>
    public void Dispose() { if (manager != null) Object.Destroy(manager); File.Delete(ConfigPath); }

    [Fact]
    public void LoadPatchesEveryHookTheGameDeclares() {
        Load();
        Assert.Contains("SolveRex loaded; 9 hooks. Generated satirical artwork.", log.ToString()); Assert.Equal(9, Patched().Length);
    }

    [Fact]
    public void DisabledInTheConfigFileLoadsNothing() {
        // Written before Load, because the config file is read while the plugin's constructor
        // runs.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)); File.WriteAllText(ConfigPath, "[General]\nEnabled = false\n");
        Load();
        Assert.DoesNotContain("SolveRex", log.ToString()); Assert.Empty(Patched());
    }

    [Fact]
    public void BrokenArtTurnsThePluginOffUntilItIsMended() {
        // Text that is not a PNG makes LoadImage fail.
        File.WriteAllText(Path.Combine(PluginFolder, "talvarel-box-hands.png"), "not a PNG");
        Load();
        Assert.Contains("SolveRex could not initialize", log.ToString()); Assert.Empty(Patched());
        // The first manager is destroyed before the sheet is mended and loaded again. The log
        // still holds the earlier failure, so only the new success line is checked.
        Object.Destroy(manager); WriteSheet("talvarel-box-hands.png", 16, 8, Box);
        Load();
        Assert.Contains("SolveRex loaded", log.ToString());
    }

    [Fact]
    public void HookedDisplaysGetTheRebuiltSpriteAsset() {
        Load();
        // Inactive, so the fields below are set before each behaviour's Awake.
        GameObject truck = Display("Truck"), point = Display("Point"), machine = Display("Machine");
        TruckScreenText screen = truck.AddComponent<TruckScreenText>(); screen.chatMessage = Text(truck, "Chat");
        ExtractionPoint extraction = point.AddComponent<ExtractionPoint>(); extraction.emojiScreen = Text(point, "Screen");
        CosmeticShopMachine cosmetic = machine.AddComponent<CosmeticShopMachine>(); cosmetic.screenCosmeticTexts = new[] { Text(machine, "Name") }; cosmetic.screenCosmeticTextsNew = new List<TMP_Text> { Text(machine, "New") };
        foreach (GameObject display in new[] { truck, point, machine }) display.SetActive(true);
        point.SendMessage("SetEmojiScreen");
        foreach (TMP_Text text in new[] { screen.chatMessage, extraction.emojiScreen, cosmetic.screenCosmeticTexts[0], cosmetic.screenCosmeticTextsNew[0] }) Assert.Equal("SolveRex_Emoji", text.spriteAsset.name);
        // Same instance, not just the same name: every hooked display that started from the
        // default shares one rebuilt asset.
        Assert.Same(screen.chatMessage.spriteAsset, extraction.emojiScreen.spriteAsset);
    }

    [Fact]
    public void AtlasHoldsTheTalvarelTiles() {
        TMP_SpriteAsset source = Asset(true, Names);
        // A second character reusing skull's glyph 9 under another name; the clone must keep both
        // on one glyph.
        TMP_SpriteCharacter shared = new TMP_SpriteCharacter(0xE100u, source, source.spriteGlyphTable[9]); shared.name = "deathhead"; source.spriteCharacterTable.Add(shared);
        TMP_SpriteAsset clone = BindShopKeeper(source).textMesh.spriteAsset;
        Texture2D atlas = (Texture2D)clone.spriteSheet;
        // The rebuilt sheet keeps the old 64 x 64 sheet at the origin, as the pixel at (5, 7)
        // shows, and adds 128-pixel tiles.
        Assert.Equal(new[] { 1024, 2048 }, new[] { atlas.width, atlas.height });
        Assert.Equal(((Texture2D)source.spriteSheet).GetPixel(5, 7), atlas.GetPixel(5, 7));
        Assert.Contains("Patched 10 face/feature/hand sprites in Emoji; rebound 1 atlas texture properties.", log.ToString());
        // :D is the second tile, beside the old sheet, from face cell 1; the source keeps its rect.
        GlyphRect face = Glyph(clone, ":D").glyphRect;
        // :D is glyph 1, so its tile starts after the old sheet's 64 pixels and one 128-pixel
        // tile: x = 64 + 128 = 192.
        Assert.Equal(new[] { 64 + 128, 0, 128, 128 }, new[] { face.x, face.y, face.width, face.height });
        // The clone is a copy, so the source's :D glyph keeps x = 1 from Asset.
        Assert.Equal(1, Glyph(source, ":D").glyphRect.x);
        // Face cell 1 is column 1 of the top row. Rows count up from the bottom, so the top row of
        // seven is row 6 and v = (6 + Mid) / 7.
        AssertTile(atlas, clone, ":D", Faces, 56, 56, (1 + Mid) / 7, (6 + Mid) / 7);
        // The eye (cell 42) and the mouth (cell 23) are cut from their cells and fade out at the edge.
        AssertTile(atlas, clone, "eye", Faces, 56, 56, (.23f + Mid * .29f) / 7, (.43f + Mid * .25f) / 7);
        AssertTile(atlas, clone, "mouthsad", Faces, 56, 56, (2 + .28f + Mid * .47f) / 7, (3 + .09f + Mid * .28f) / 7);
        // The mouth tile's corner pixel is fully transparent from that fade.
        Assert.Equal(0f, atlas.GetPixel(Glyph(clone, "mouthsad").glyphRect.x, Glyph(clone, "mouthsad").glyphRect.y).a);
        // wave is hand cell 8; box_right is the second cell of the box sheet.
        AssertTile(atlas, clone, "wave", Hands, 32, 32, Mid / 4, (1 + Mid) / 4);
        // The box sheet is one row of two cells, so its second cell gives u = (1 + Mid) / 2 and v
        // = Mid.
        AssertTile(atlas, clone, "box_right", Box, 16, 8, (1 + Mid) / 2, Mid);
        Assert.Same(Glyph(clone, "skull"), Glyph(clone, "deathhead"));
        // heart is not among the ten patched sprites, so its glyph keeps x = 10.
        Assert.Equal(10, Glyph(clone, "heart").glyphRect.x);
    }

    [Fact]
    public void AssetsThatCannotBeRebuiltAreLeftAlone() {
        // few lacks most of the names, and noSheetProperty has a sprite sheet but no main texture
        // on its material.
        TMP_SpriteAsset few = Asset(true, ":P", ":D", ":O", "angry", "eye", "wave"), noSheetProperty = Asset(false, Names);
        ShopKeeper keeper = BindShopKeeper(few);
        Assert.Same(few, keeper.textMesh.spriteAsset);
        // Swapping the asset and sending both hooks again tries the second asset on the same text.
        keeper.textMesh.spriteAsset = noSheetProperty; keeper.gameObject.SendMessage("Start"); keeper.gameObject.SendMessage("DisplayEmoji");
        Assert.Same(noSheetProperty, keeper.textMesh.spriteAsset);
        // Across both assets, exactly one refusal line appears.
        Assert.Single(log.ToString().Split('\n'), line => line.Contains("Cannot replace sprite asset Emoji"));
        Assert.DoesNotContain("Patched", log.ToString());
    }

    [Fact]
    public void TaxmanPortraitsGetTheCreepycryingFace() {
        Load();
        GameObject point = Display("Point"), machine = Display("Machine");
        Material other = Material("Screen");
        // The Taxman material comes second, behind an unrelated one, and its name carries the
        // (Instance) suffix.
        MeshRenderer grossUp = Portrait(point, "Taxman Grossup Material (Instance)"); grossUp.sharedMaterials = new[] { other, grossUp.sharedMaterials[0] };
        machine.AddComponent<CosmeticShopMachine>();
        // screenBaseIconTransform is left unset, and the icon lies at Screen/Base Icon/Icon under
        // the machine with the Taxman icon material.
        MeshRenderer icon = Child(Child(Child(machine, "Screen"), "Base Icon"), "Icon").AddComponent<MeshRenderer>(); icon.sharedMaterials = new[] { Material("Cosmetic Shop Machine - Screen Icon - Taxman") };
        point.SetActive(true); machine.SetActive(true); point.SendMessage("Start");
        // Only the Taxman slot changes.
        Assert.Same(other, grossUp.sharedMaterials[0]);
        Texture2D portrait = (Texture2D)grossUp.sharedMaterials[1].mainTexture;
        Assert.Equal(new[] { 256, 256 }, new[] { portrait.width, portrait.height });
        // creepycrying is face cell 15: column 1, row 2 from the top.
        AssertSample(portrait.GetPixel(128, 128), Faces, 56, 56, (1 + 128.5f / 256) / 7, (4 + 128.5f / 256) / 7);
        // The icon gets the very texture object of the gross-up portrait.
        Assert.Same(portrait, icon.sharedMaterials[0].mainTexture);
    }

    [Fact]
    public void SceneUnloadForgetsDestroyedObjects() {
        // Moving the keeper out of the scene keeps it, and its recorded text, through the unload.
        ShopKeeper kept = BindShopKeeper(null); Object.DontDestroyOnLoad(kept.gameObject);
        GameObject point = Display("Point"); Portrait(point, "Taxman Grossup Material");
        point.GetComponent<ExtractionPoint>().emojiScreen = Text(point, "Screen");
        point.SetActive(true); point.SendMessage("Start");
        SceneManager.UnloadSceneAsync(SceneManager.GetActiveScene());
        // originals and originalRendererMaterials are private dictionaries read by reflection.
        // After the unload, only the kept text remains and the destroyed extraction point's
        // renderer record is gone.
        Assert.Same(kept.textMesh, Assert.Single(Record("originals").Keys.Cast<TMP_Text>()));
        Assert.Empty(Record("originalRendererMaterials"));
    }

    [Fact]
    public void QuitRestoresAndCleansUp() {
        TMP_SpriteAsset own = Asset(true, Names);
        // A text with no asset of its own: the plugin gives it one, and quitting must set it back
        // to null.
        TMP_Text withDefault = BindShopKeeper(null).textMesh;
        GameObject truck = Display("Truck"), point = Display("Point");
        TruckScreenText screen = truck.AddComponent<TruckScreenText>(); screen.textMesh = Text(truck, "Text"); screen.textMesh.spriteAsset = own;
        MeshRenderer grossUp = Portrait(point, "Taxman Grossup Material"); Material taxman = grossUp.sharedMaterials[0];
        truck.SetActive(true); point.SetActive(true); point.SendMessage("Start");
        TMP_SpriteAsset clone = screen.textMesh.spriteAsset; Material replaced = grossUp.sharedMaterials[0];
        // Everything the plugin made: the own asset's clone with its sheet and material, the
        // default's clone, and the replacement material with its portrait texture.
        Object[] made = { clone, clone.spriteSheet, clone.material, withDefault.spriteAsset, replaced, replaced.mainTexture };
        Object.Destroy(manager);
        Assert.Null(withDefault.spriteAsset); Assert.Same(own, screen.textMesh.spriteAsset); Assert.Same(taxman, grossUp.sharedMaterials[0]);
        // A destroyed object compares equal to null, so this proves each one was destroyed.
        Assert.All(made, made => Assert.True(made == null));
        Assert.Empty(Patched());
    }

    /// <summary>
    /// Loads the plugin as the host does; because the manager is active, its constructor and Awake
    /// run inside AddComponent.
    /// </summary>
    void Load() { manager = new GameObject("BepInEx_Manager"); Object.DontDestroyOnLoad(manager); manager.AddComponent(typeof(SolveRex)); }

    // Loads the plugin and wakes a shop keeper whose text starts with the given asset.
    ShopKeeper BindShopKeeper(TMP_SpriteAsset asset) {
        Load();
        GameObject shop = Display("Shop"); ShopKeeper keeper = shop.AddComponent<ShopKeeper>(); keeper.textMesh = Text(shop, "Text"); keeper.textMesh.spriteAsset = asset;
        shop.SetActive(true);
        return keeper;
    }

    // Methods that the plugin's Harmony instance has patched and not unpatched.
    static MethodBase[] Patched() { return Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains("local.solverex")).ToArray(); }

    /// <summary>
    /// Reads a private field of the live plugin component by name.
    /// </summary>
    IDictionary Record(string field) { return (IDictionary)AccessTools.Field(typeof(SolveRex), field).GetValue(manager.GetComponent<SolveRex>()); }

    static GameObject Display(string name) { GameObject display = new GameObject(name); display.SetActive(false); return display; }
    static GameObject Child(GameObject parent, string name) { GameObject child = new GameObject(name); child.transform.SetParent(parent.transform); return child; }
    static TMP_Text Text(GameObject parent, string name) { return Child(parent, name).AddComponent<TextMeshPro>(); }
    static Material Material(string name) { Material material = new Material(Shader.Find("Standard")); material.name = name; return material; }
    static TMP_SpriteGlyph Glyph(TMP_SpriteAsset asset, string name) { return asset.spriteCharacterTable.Find(character => character.name == name).glyph; }

    // An extraction point whose grossUp renderer has one material of the given name.
    static MeshRenderer Portrait(GameObject point, string materialName) {
        ExtractionPoint extraction = point.AddComponent<ExtractionPoint>(); extraction.grossUp = Child(point, "Gross Up");
        MeshRenderer renderer = extraction.grossUp.AddComponent<MeshRenderer>(); renderer.sharedMaterials = new[] { Material(materialName) };
        return renderer;
    }

    /// <summary>
    /// Pixel i holds x = i % width in red and y = i / width in green, with row 0 at the bottom. In
    /// the 56 x 56 sheet, i = 285 is (5, 5).
    /// </summary>
    static Texture2D Sheet(int width, int height, int id) {
        Texture2D sheet = new Texture2D(width, height, TextureFormat.RGBA32, false); Color32[] pixels = new Color32[width * height];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32((byte)(i % width), (byte)(i / width), (byte)id, 255);
        sheet.SetPixels32(pixels);
        return sheet;
    }

    /// <summary>
    /// EncodeToPNG turns rows top down and LoadImage turns them back, so the loaded sheet keeps the
    /// same coordinates.
    /// </summary>
    static void WriteSheet(string file, int width, int height, int id) { File.WriteAllBytes(Path.Combine(PluginFolder, file), Sheet(width, height, id).EncodeToPNG()); }

    // A 64x64 sheet with one glyph a name, glyph i at x = i.
    static TMP_SpriteAsset Asset(bool sheetOnMaterial, params string[] names) {
        // Blue 255 marks the old sheet.
        TMP_SpriteAsset asset = new TMP_SpriteAsset(); asset.name = "Emoji"; asset.spriteSheet = Sheet(64, 64, 255);
        asset.material = new Material(Shader.Find("TextMeshPro/Sprite")); if (sheetOnMaterial) asset.material.mainTexture = asset.spriteSheet;
        for (int i = 0; i < names.Length; i++) {
            // Rects start one pixel apart, at x = i, y = 0, each 4 x 4.
            TMP_SpriteGlyph glyph = new TMP_SpriteGlyph((uint)i, new GlyphMetrics(), new GlyphRect(i, 0, 4, 4), 1f, 0); asset.spriteGlyphTable.Add(glyph);
            TMP_SpriteCharacter character = new TMP_SpriteCharacter(0xE000u + (uint)i, asset, glyph); character.name = names[i]; asset.spriteCharacterTable.Add(character);
        }
        asset.UpdateLookupTables();
        return asset;
    }

    // The tile's centre was sampled from the sheet at (u, v), at full alpha.
    static void AssertTile(Texture2D atlas, TMP_SpriteAsset clone, string name, int sheet, int width, int height, float u, float v) {
        GlyphRect rect = Glyph(clone, name).glyphRect;
        // The tile's centre pixel, 64 in from its corner.
        AssertSample(atlas.GetPixel(rect.x + 64, rect.y + 64), sheet, width, height, u, v);
    }

    static void AssertSample(Color color, int sheet, int width, int height, float u, float v) {
        Assert.Equal(sheet, (int)Math.Round(color.b * 255)); Assert.Equal(1f, color.a, 3);
        // Red and green hold a bilinear blend of coordinates. A sample at u gives red * 255 = u *
        // width - 0.5, so adding 0.5 and dividing by the width recovers u. For u = (1 + Mid) / 7
        // on the 56-pixel sheet, red * 255 is about 11.53.
        Assert.InRange((color.r * 255 + .5f) / width - u, -.002f, .002f); Assert.InRange((color.g * 255 + .5f) / height - v, -.002f, .002f);
    }
}
