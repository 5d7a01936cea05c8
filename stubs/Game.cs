// Stand-in for the game's own display classes: the member fields and the hook methods that the
// plugin patches, declared as the game declares them. What the displays do in the game is not
// rebuilt, so the hooks are empty.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class TruckScreenText : MonoBehaviour { public TMP_Text chatMessage, textMesh; void Awake() {} void Start() {} }
public class ShopKeeper : MonoBehaviour { public TMP_Text textMesh; void Awake() {} void Start() {} void DisplayEmoji() {} }
public class ExtractionPoint : MonoBehaviour { public TMP_Text emojiScreen; public GameObject grossUp; void Start() {} void SetEmojiScreen() {} }
public class CosmeticShopMachine : MonoBehaviour { public Transform screenBaseIconTransform; public TMP_Text[] screenCosmeticTexts; public List<TMP_Text> screenCosmeticTextsNew; void Awake() {} }
public class CosmeticShopMachineAnimator : MonoBehaviour { void Awake() {} }
