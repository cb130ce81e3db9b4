// The battle screen (UIScene), loaded beside the map's scene: the panels of GameInterfaceRoot.uxml and their
// controllers, the legacy HUD canvas of PlayerPanel, the main camera over the map and the game's input.
using Assets.Scripts.UI;
using Assets.Scripts.UI.GameInterface;
using Assets.Scripts.Units;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace HexaWars.Player
{
    public static partial class Scenes
    {
        // The camera: high over the map's south edge, looking down at 65 degrees. FreeFlyCamera2 moves it
        // over the player's spawn point, zDistance back from it, so that the spawn is in the middle of the view.
        private const float CameraHeight = 400f;
        private const float CameraPitch = 65f;

        /// <summary>
        /// Builds the battle screen in one pass: one UIDocument shared by six panel controllers,
        /// the GameLogic controller, an EventSystem, the PlayerPanel canvas and the camera. Each
        /// controller gets the document through SetField under the field name "uiDocument", so all
        /// of them work on the same GameInterfaceRoot tree.
        /// </summary>
        private static void BuildBattle()
        {
            var gameInterface = new GameObject("GameInterface");
            UIDocument document = Document(gameInterface, "GameInterfaceRoot.uxml");
            SetField(gameInterface.AddComponent<TopStatusPanelController>(), "uiDocument", document);
            SetField(gameInterface.AddComponent<ActionPanelInterfaceController>(), "uiDocument", document);
            // Kept in a variable because GameLogicInterfaceController receives this same instance
            // as its helpPanel below.
            HelpPanelController help = gameInterface.AddComponent<HelpPanelController>();
            SetField(help, "uiDocument", document);
            SetField(gameInterface.AddComponent<OwnUnitsPanelController>(), "uiDocument", document);
            SetField(gameInterface.AddComponent<BattleLogPanelController>(), "uiDocument", document);
            SetField(gameInterface.AddComponent<ChatPanelController>(), "uiDocument", document);

            SetField(new GameObject("GameLogic").AddComponent<GameLogicInterfaceController>(), "helpPanel", help);
            // The EventSystem with a StandaloneInputModule routes pointer input to the uGUI canvas
            // of BuildPlayerPanel through its GraphicRaycaster.
            GameObject eventSystem = new GameObject("EventSystem");
            eventSystem.AddComponent<EventSystem>();
            eventSystem.AddComponent<StandaloneInputModule>();
            BuildPlayerPanel();

            // Camera.main looks the camera up by the MainCamera tag. GameConsole's cell command
            // projects cells through Camera.main and answers "no camera" without it.
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            // z is set back by the horizontal distance at which a 65-degree line from 400 up meets
            // the ground: 400 / tan 65° ≈ 400 / 2.145 ≈ 186.5. The camera therefore stands at z ≈
            // -76.5, and its view centre falls on the ground at (180, 0, 110).
            cameraObject.transform.position = new Vector3(180f, CameraHeight, 110f - CameraHeight / Mathf.Tan(CameraPitch * Mathf.Deg2Rad));
            cameraObject.transform.eulerAngles = new Vector3(CameraPitch, 0f, 0f);
            cameraObject.AddComponent<Camera>().fieldOfView = 60f;
            FreeFlyCamera2 freeFly = cameraObject.AddComponent<FreeFlyCamera2>();
            // The same 186.5 offset as the start position, so the distance FreeFlyCamera2 is given
            // matches where the camera already stands relative to its view centre.
            freeFly.zDistance = CameraHeight / Mathf.Tan(CameraPitch * Mathf.Deg2Rad);
            freeFly._movementSpeed = 150f;
            freeFly.minFOV = 30f;
            freeFly.maxFOV = 75f;
            freeFly.zoomSpeed = 2f;
        }

        // The legacy HUD (PlayerPanel): its texts, the six command buttons, the game result, players and shop.
        private static void BuildPlayerPanel()
        {
            var canvas = new GameObject("PlayerPanelCanvas");
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<GraphicRaycaster>();
            PlayerPanel panel = canvas.AddComponent<PlayerPanel>();
            Transform hud = canvas.transform;
            panel.txtHealth = Text("txtHealth", hud, "");
            panel.txtExecuteMode = Text("txtExecuteMode", hud, "Plan mode");
            panel.txtPlayerID = Text("txtPlayerID", hud, "");
            panel.txtComandPoints = Text("txtComandPoints", hud, "");
            panel.txtYourTeamScore = Text("txtYourTeamScore", hud, "");
            panel.txtEnemyTeamScore = Text("txtEnemyTeamScore", hud, "");
            panel.txtDebugArea = Text("txtDebugArea", hud, "");

            // the command buttons along the bottom left of the screen, shown for the selected own unit
            for (int i = 0; i < panel.posButtons.Length; i++)
            {
                // posButtons is an array that already exists on PlayerPanel; its length sets how
                // many buttons are made, named posButton1 upwards.
                GameObject button = Child("posButton" + (i + 1), hud);
                button.AddComponent<UnityEngine.UI.Image>();
                panel.posButtons[i] = button.AddComponent<UnityEngine.UI.Button>();
                // Buttons are 64 wide with a gap of 6, so button i starts at x = 10 + 70i: the
                // first spans 10..74, the sixth (i = 5) spans 360..424.
                button.AddComponent<ScreenArea>().rect = new Rect(10f + 70f * i, 10f, 64f, 64f);
                Child("Text", button.transform).AddComponent<Text>();
                Child("CooldownImage", button.transform).AddComponent<UnityEngine.UI.Image>().gameObject.SetActive(false);
                // GameConsole reports an inactive object as hidden, so `click posButton1` answers
                // "'posButton1' is hidden" until the panel activates the button.
                button.SetActive(false);
            }

            // the game result covers the screen
            GameObject result = Child("GameResultPanel", hud);
            result.AddComponent<UnityEngine.UI.Image>();
            // Screen.width and Screen.height are read once here, so the area matches the screen
            // size at build time.
            result.AddComponent<ScreenArea>().rect = new Rect(0f, 0f, Screen.width, Screen.height);
            panel.GameResultPanel = result;
            panel.txtYouWin = Text("txtYouWin", result.transform, "You win!").gameObject;
            panel.txtYouLose = Text("txtYouLose", result.transform, "You lose!").gameObject;
            panel.txtYouWin.SetActive(false);
            panel.txtYouLose.SetActive(false);
            // The win and lose texts are also deactivated on their own, so activating the result
            // panel alone shows neither.
            result.SetActive(false);

            panel.playersPanel = Child("PlayersPanel", hud);
            panel.shopPanel = Child("ShopPanel", hud);
            // Shop items come only from units already in UnitManager.allUnits at this point, and
            // with no UnitManager the shop stays empty. Buildings get no item, because
            // UnitPrefabs.Building clears their UnitInShop.
            if (UnitManager.Instance != null)
                foreach (UnitData unit in UnitManager.Instance.allUnits)
                    if (unit.UnitInShop)
                    {
                        // Items are named by unit id: the Tank (id 2) gives "ShopItem2", which the
                        // console can click by that name once the shop is active.
                        GameObject item = Child("ShopItem" + unit.unitID, panel.shopPanel.transform);
                        item.AddComponent<UnityEngine.UI.Image>();
                        item.AddComponent<UnityEngine.UI.Button>();
                        Text("Text", item.transform, "");
                        item.AddComponent<InGameShopItem>().ItemName = unit.unitName;
                    }
            panel.shopPanel.SetActive(false);
        }

        private static TextMeshProUGUI Text(string name, Transform parent, string text)
        {
            // Adds a TextMeshProUGUI on a new child named name under parent and sets its starting
            // text. Callers that need the GameObject take .gameObject of the result.
            TextMeshProUGUI label = Child(name, parent).AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }
    }
}
