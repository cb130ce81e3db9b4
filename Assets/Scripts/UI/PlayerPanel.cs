/*
 * Drives the in-match HUD. One scene instance, reachable through the static Instance, shows the
 * selected unit's health line and command buttons, the team scores, plan/execute mode and the
 * end-of-game result panel. Awake registers the instance and subscribes it to two static networked
 * values of ServerGameManager, and OnDestroy removes those handlers only for that registered
 * instance. When the move timer runs out during plan mode, the panel submits the local player's
 * move through ClientManager. Switching to execute mode clears the client's list of units with
 * pending commands. Selection, scores and results reach the panel through its public methods.
 */
using UnityEngine;
using UnityEngine.UI;             

using TMPro;                      
using Unity.Netcode;
using System.Linq;
using UnityEngine.SceneManagement;
using Assets.Scripts.UnitCommands;
using Assets.Scripts.Units;


namespace Assets.Scripts.UI
{
    public class PlayerPanel : MonoBehaviour
    {
        public GameObject playersPanel;

        public GameObject shopPanel;


        public TextMeshProUGUI txtHealth;
        public TextMeshProUGUI txtExecuteMode;
        public TextMeshProUGUI txtPlayerID;
        public TextMeshProUGUI txtComandPoints;
        public TextMeshProUGUI txtYourTeamScore;        
        public TextMeshProUGUI txtEnemyTeamScore;
        public TextMeshProUGUI txtDebugArea;
        public GameObject GameResultPanel;
        public GameObject txtYouWin;
        public GameObject txtYouLose;

        /// <summary>
        /// Six command slots. A command with iconPos n is drawn on posButtons[n-1], and commands
        /// with iconPos 0 or below get no button.
        /// </summary>
        public Button[] posButtons = new Button[6];

        /// <summary>
        /// Cache behind LegacyCanvas, filled on the first successful lookup.
        /// </summary>
        private Canvas legacyCanvas;

        public static PlayerPanel Instance
        {
            get;
            private set;
        }
        private void Awake()
        {
            // Looked up by object name, replacing any inspector value. A missing object leaves the
            // field null.
            txtHealth = GameObject.Find("txtHealth")?.GetComponent<TextMeshProUGUI>();
            txtDebugArea = GameObject.Find("txtDebugArea")?.GetComponent<TextMeshProUGUI>();

            // A second panel destroys itself and returns before subscribing, so only the
            // registered instance holds handlers on the static events.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;

            ServerGameManager.ExecuteMode.OnValueChanged += OnExecuteModeChanged;

            ServerGameManager.moveTimer.OnValueChanged += OnMoveTimerChanged;


        }

        private void OnDestroy()
        {
            // Mirrors Awake: a duplicate never subscribed, so it must neither unsubscribe nor
            // clear the registered Instance.
            if (Instance != this)
                return;

            // ExecuteMode и moveTimer статические: отписываемся, даже если менеджер уже уничтожен
            ServerGameManager.ExecuteMode.OnValueChanged -= OnExecuteModeChanged;
            ServerGameManager.moveTimer.OnValueChanged -= OnMoveTimerChanged;

            Instance = null;
        }

        private Canvas LegacyCanvas
        {
            get
            {
                // Found lazily through the result panel's parents, with includeInactive true so
                // the canvas is found while the panel is hidden. A null result is not cached, so
                // the search repeats on each access until it succeeds.
                if (legacyCanvas == null && GameResultPanel != null)
                    legacyCanvas = GameResultPanel.GetComponentInParent<Canvas>(true);
                return legacyCanvas;
            }
        }

        // The HUD canvas is bound to the main camera.
        private void Start()
        {
            Canvas canvas = LegacyCanvas;
            if (canvas != null)
                canvas.worldCamera = Camera.main;
            else
                Debug.LogWarning("[PlayerPanel] не нашёлся канвас HUD — GameResultPanel не задан в инспекторе?");
        }

        /// <summary>
        /// Turns the whole HUD canvas's rendering on or off without deactivating its GameObjects.
        /// Does nothing if no canvas was found.
        /// </summary>
        public void SetLegacyCanvasVisible(bool visible)
        {
            Canvas canvas = LegacyCanvas;
            if (canvas != null)
                canvas.enabled = visible;
        }

        /// <summary>
        /// Acts only on the step from a positive value to zero or below. A countdown 2, 1, 0
        /// submits once, at 1 to 0. Later changes at or below zero, execute mode, or a missing
        /// ClientManager send nothing.
        /// </summary>
        public void OnMoveTimerChanged(int previousValue, int newValue) {
            // Каждый игрок отправляет свои движения.
            if(newValue <= 0 && previousValue > 0 && !ServerGameManager.ExecuteMode.Value && ClientManager.Instance != null) {
                ClientManager.Instance.SubmitMove();
            } 
        }


        public void OnExecuteModeChanged(bool previousValue, bool newValue)
        {
            TMP_Text txt = txtExecuteMode.GetComponent<TMP_Text>();
            if (txt != null) {
                if (newValue) {
                    txt.text = "Execute mode";
                } else {
                    txt.text = "Plan mode";
                }
            }
            
            // The list is cleared only on clients and only on the switch into execute mode. The
            // switch back to plan mode only relabels the text.
            if(NetworkManager.Singleton.IsClient) {
                // обновляем список миссий у юнитов (просто убираем отмеченные клиентом и ждём исполнения с сервера)
                if (newValue) {
                    ClientManager.Instance.ClearListUnitsWithCommand();
                }
            }
        }

        /// <summary>
        /// Searched by name on every call rather than cached. Returns null when no active object
        /// named btnMoveFinish exists.
        /// </summary>
        public Button getFinishMoveButton()
        {
            return GameObject.Find("btnMoveFinish")?.GetComponent<Button>();
        }



        public void PlayerPanelUpdate(UnitData unit) 
        {
            // Every slot is hidden first, so buttons from the previously selected unit never
            // linger. Only the owned-unit branch turns any back on.
            int max = posButtons.Length;
            for (int i = 0; i < max; i++)
            {
                posButtons[i].gameObject.SetActive(false);
            }

            // Ownership is decided by comparing the unit's player global id with the local
            // player's.
            if(unit != null && unit.getPlayerInfo().PlayerGlobalId == ClientManager.InfoAboutMe.PlayerGlobalId) {

                var commands = unit.GetUnitsCommands();
                foreach (var uc in commands)
                {
                    // Executable commands with a slot index get a button; for example, iconPos 3
                    // fills posButtons[2].
                    if (uc.canExecute.Value && uc.iconPos>0)
                    {
                        posButtons[uc.iconPos-1].image.sprite = uc.icon1;
                        posButtons[uc.iconPos-1].GetComponentInChildren<Text>(true).text = uc.GetType().Name;
                        posButtons[uc.iconPos-1].tag = "placed";

                        // The same Button objects are reused on every update. Without clearing,
                        // each refresh would add another handler and one click would fire the
                        // command several times.
                        posButtons[uc.iconPos-1].onClick.RemoveAllListeners();
                        posButtons[uc.iconPos-1].onClick.AddListener(() => GameLogicInterfaceController.Instance.commandChoise(uc));
                        posButtons[uc.iconPos-1].gameObject.SetActive(true);

                        // иконка кулдауна
                        Image cooldownImage = posButtons[uc.iconPos - 1].GetComponentsInChildren<Image>(true).FirstOrDefault(img => img.name == "CooldownImage");
                        // Fill is the remaining cooldown over the full cooldown: Cooldown 4 with
                        // getCurrentCooldown 1 gives fillAmount 0.25. At zero the overlay is
                        // hidden.
                        if (uc.getCurrentCooldown() > 0)
                        {
                            cooldownImage.gameObject.SetActive(true);
                            // Рассчитываем процент "готовности"
                            float fillPercent = (float)uc.getCurrentCooldown() / uc.Cooldown;
                            cooldownImage.fillAmount = fillPercent;

                        } else {
                            cooldownImage.gameObject.SetActive(false);
                        }
                        
                    }
                }
                // Health uses F0 formatting, so 37.6 of 100 shows as 38/100.
                txtHealth.text = "my unit: " + unit.unitName + " " + unit.getHealth().ToString("F0") + "/" + unit.maxHealth.ToString("F0");
                txtHealth.color = UnityEngine.Color.blue;

                } 
                // на перспективу можно сделать анализ связи с игроком, но сейчас оно мне это не нужно. Если хочу проверить юнит или вражеский или союзный то делаю по проверке teamID
                else if (unit != null )
                {
                    

                    // Other players' units share one text format, and only the color differs: blue
                    // for the local team, red otherwise.
                    if(unit.getPlayerTeam() == ClientManager.Instance.getMyTeamId()){
                            txtHealth.text = "player: " + unit.getPlayerInfo().Name + "("+unit.getPlayerInfo().TeamId.ToString()+") : " + unit.unitName + " " + unit.getHealth().ToString("F0") + "/" + unit.maxHealth.ToString("F0");
                            txtHealth.color = UnityEngine.Color.blue; 
                    } else {
                            txtHealth.text = "player: " + unit.getPlayerInfo().Name + "("+unit.getPlayerInfo().TeamId.ToString()+") : " + unit.unitName + " " + unit.getHealth().ToString("F0") + "/" + unit.maxHealth.ToString("F0");
                            txtHealth.color = UnityEngine.Color.red; 
                    } 

                } else 
                {
                    // With nothing selected, the health line is emptied.
                    txtHealth.text = "";
                }
        }

        public void YourTeamScoreUpdate(int score)
        {
            // Shown against the win threshold; a score of 3 with ScoreWinCondition 10 reads 3/10.
            txtYourTeamScore.text = score.ToString() + "/" + MapEventsControl.ScoreWinCondition.ToString();
        }

        public void EnemyTeamScoreUpdate(int score)
        {
            txtEnemyTeamScore.text = score.ToString() + "/" + MapEventsControl.ScoreWinCondition.ToString();
        }

        public void CommandPointsUpdate(int pointsUsed)
        {
        }
       

        /// <summary>
        /// Shows the result panel with the win label. The panel stays up until HideGameResultPanel
        /// is called.
        /// </summary>
        public void YouWinPanel()
        {
            GameResultPanel.SetActive(true);
            txtYouWin.SetActive(true);
        }

        public void YouLosePanel()
        {
            GameResultPanel.SetActive(true);
            txtYouLose.SetActive(true);
        }

        public void HideGameResultPanel()
        {
            if (GameResultPanel != null)
                GameResultPanel.SetActive(false);
        }

        /// <summary>
        /// A draw reuses the win label object and overwrites its text child with Draw!.
        /// </summary>
        public void DrawPanel()
        {
            GameResultPanel.SetActive(true);
            txtYouWin.SetActive(true);

            TMP_Text resultText = txtYouWin.GetComponentInChildren<TMP_Text>(true);
            if (resultText != null)
                resultText.text = "Draw!";
        }
       
      
    }
}
