// The host's part, done here as the game and BepInEx do it: TMP gets a default emoji sprite asset,
// the plugins in SolveRex.dll beside this program are added to a manager object, one of each game
// display is built and its hooks run, then the scene unloads and the game quits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.TextCore;

static class Program {
    /// <summary>
    /// The order fixes each sprite's glyph index, code point and cell. Name i gets code 0xE000 + i
    /// and the 64-pixel cell at column i % 8, row i / 8. So "skull" (i = 6) sits at x 384, y 0, and
    /// "box_left" (i = 13) sits at x 320, y 64.
    /// </summary>
    static readonly string[] SpriteNames = { ":)", ":D", ":(", "angry", "think", "creepycrying", "skull", "eye", "eyesleft", "mouthsmile", "mouth", "thumbsup", "wave", "box_left", "box_right", "heart" };

    static void Main() {
        // Set before any plugin is added: the manager is active, so each plugin's Awake runs
        // inside AddComponent, and the default must already be in place then.
        TMP_Settings.defaultSpriteAsset = EmojiAsset();
        // DontDestroyOnLoad takes the manager out of the active scene, so the unload below leaves
        // it alone. It is destroyed by hand at the end, which runs the plugins' OnDestroy.
        GameObject manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager);
        // The plugin assembly must lie in the program's own folder; Assembly.LoadFrom throws if it
        // is absent, and nothing here catches that.
        Assembly plugins = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SolveRex.dll"));
        // Only types carrying BepInPlugin are added, and the plugin base class reads that
        // attribute in its constructor for the config file name and log source.
        foreach (Type type in plugins.GetTypes()) if (type.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(type);

        // Displays are wired while inactive and wake together, as a scene loads.
        GameObject truck = Display("Truck Screen"), shop = Display("Shop Keeper"), extraction = Display("Extraction Point"), cosmetic = Display("Cosmetic Shop Machine");
        TruckScreenText truckText = truck.AddComponent<TruckScreenText>(); truckText.chatMessage = Text(truck, "Chat Message"); truckText.textMesh = Text(truck, "Truck Text");
        shop.AddComponent<ShopKeeper>().textMesh = Text(shop, "Shop Text");
        // grossUp is the child object that holds the renderer, not the renderer itself.
        ExtractionPoint point = extraction.AddComponent<ExtractionPoint>(); point.emojiScreen = Text(extraction, "Emoji Screen"); point.grossUp = Portrait(extraction, "Gross Up", "Taxman Grossup Material");
        CosmeticShopMachine machine = cosmetic.AddComponent<CosmeticShopMachine>();
        // The icon material lies two levels down, at Screen/Base Icon/Icon, while the machine's
        // transform field points at Base Icon, the icon's parent.
        GameObject screen = Child(cosmetic, "Screen"), baseIcon = Child(screen, "Base Icon");
        machine.screenBaseIconTransform = baseIcon.transform; Portrait(baseIcon, "Icon", "Cosmetic Shop Machine - Screen Icon - Taxman");
        machine.screenCosmeticTexts = new TMP_Text[] { Text(cosmetic, "Cosmetic Name"), Text(cosmetic, "Cosmetic Price") };
        machine.screenCosmeticTextsNew = new List<TMP_Text> { Text(cosmetic, "Cosmetic New") };
        cosmetic.AddComponent<CosmeticShopMachineAnimator>();
        // Activation wakes each display's behaviours in the order they were added. The text
        // children were active from the start, so their components woke when they were created.
        foreach (GameObject display in new[] { truck, shop, extraction, cosmetic }) display.SetActive(true);
        // Nothing else calls Start, so it is sent by hand once every display is awake; the
        // cosmetic machine receives none.
        foreach (GameObject display in new[] { truck, shop, extraction }) display.SendMessage("Start");
        // These two hooks run only after Start, and only on the shop keeper and the extraction
        // point.
        shop.SendMessage("DisplayEmoji"); extraction.SendMessage("SetEmojiScreen");

        // Destroys every root object still in the active scene, with its children, running
        // OnDestroy on behaviours that woke, then raises sceneUnloaded; the manager is spared.
        SceneManager.UnloadSceneAsync(SceneManager.GetActiveScene());
        Console.WriteLine("Scene unloaded.");
        // Destroy acts at once here, so the plugins' OnDestroy has finished before the quit line
        // is printed.
        UnityEngine.Object.Destroy(manager);
        Console.WriteLine("Game quit.");
    }

    /// <summary>
    /// Displays start inactive so their behaviours stay asleep until their fields are wired.
    /// </summary>
    static GameObject Display(string name) { GameObject display = new GameObject(name); display.SetActive(false); return display; }
    static GameObject Child(GameObject parent, string name) { GameObject child = new GameObject(name); child.transform.SetParent(parent.transform); return child; }
    static TMP_Text Text(GameObject parent, string name) { return Child(parent, name).AddComponent<TextMeshPro>(); }

    /// <summary>
    /// Returns the child object, not its renderer; the renderer's single material takes the given
    /// name.
    /// </summary>
    static GameObject Portrait(GameObject parent, string name, string materialName) {
        GameObject portrait = Child(parent, name);
        Material material = new Material(Shader.Find("Standard")); material.name = materialName;
        portrait.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        return portrait;
    }

    // A 512x512 sheet of 64-pixel sprites; "skull" and "headman" share one glyph.
    static TMP_SpriteAsset EmojiAsset() {
        Texture2D sheet = new Texture2D(512, 512, TextureFormat.RGBA32, false); sheet.name = "EmojiOne";
        Color32[] pixels = new Color32[512 * 512];
        // Each pixel holds half its own coordinates, x / 2 in red and y / 2 in green, so 0..511
        // fits in a byte. For example, pixel i = 1030 is x 6, y 2, giving red 3 and green 1.
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32((byte)(i % 512 / 2), (byte)(i / 512 / 2), 128, 255);
        sheet.SetPixels32(pixels);
        TMP_SpriteAsset asset = new TMP_SpriteAsset(); asset.name = "EmojiOne"; asset.spriteSheet = sheet;
        // The sheet is set both as spriteSheet and as the material's main texture.
        asset.material = new Material(Shader.Find("TextMeshPro/Sprite")); asset.material.mainTexture = sheet;
        for (int i = 0; i < SpriteNames.Length; i++) {
            // The glyph index equals the table position, and UpdateLookupTables matches characters
            // to glyphs by that index.
            TMP_SpriteGlyph glyph = new TMP_SpriteGlyph((uint)i, new GlyphMetrics(), new GlyphRect(i % 8 * 64, i / 8 * 64, 64, 64), 1f, 0);
            asset.spriteGlyphTable.Add(glyph);
            TMP_SpriteCharacter character = new TMP_SpriteCharacter(0xE000u + (uint)i, asset, glyph); character.name = SpriteNames[i];
            asset.spriteCharacterTable.Add(character);
        }
        // A second character with its own code and name reuses glyph 6, skull's, so the character
        // table has one entry more than the glyph table.
        TMP_SpriteCharacter shared = new TMP_SpriteCharacter(0xE100u, asset, asset.spriteGlyphTable[6]); shared.name = "headman";
        asset.spriteCharacterTable.Add(shared);
        // Rebuilds the links from each character's glyph index to the glyph table.
        asset.UpdateLookupTables();
        return asset;
    }
}
