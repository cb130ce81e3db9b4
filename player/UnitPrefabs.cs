// The unit prefabs, as the Unity project's prefab assets hold them: one per unit type with its commands and their
// inspector values, and the projectiles and effects that the commands spawn. The art is missing: models,
// sprites and materials are left out; projectiles and effects are blank objects with the components the code
// gets from them. Built as assets (in no scene, no lifecycle); Instantiate clones them.
using System.Collections.Generic;
using Assets.Scripts.SoldierControllers;
using Assets.Scripts.UnitCommands;
using Assets.Scripts.UnitCommands.GroupCommands;
using Assets.Scripts.Units;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.UI;

namespace HexaWars.Player
{
    /// <summary>
    /// Register is the only entry point. The builders below rely on s_Network and s_Explosion,
    /// which Register sets before any of them runs.
    /// </summary>
    public static class UnitPrefabs
    {
        // Unit type ids: the Nakama backend's catalog and the maps use them.
        public const int Scout = 1, Tank = 2, Artillery = 3, Engineer = 4, RocketLauncher = 5, InfantrySquad = 555;
        public const int CapturePoint = 100, Bunker = 200, Barricade = 300;

        /// <summary>
        /// Set by Register before any NetworkPrefab call; every prefab built through NetworkPrefab
        /// is added to this manager.
        /// </summary>
        private static NetworkManager s_Network;
        /// <summary>
        /// One plain object given to every unit as its explosureEffect. It is not registered as a
        /// network prefab.
        /// </summary>
        private static GameObject s_Explosion;

        // Builds every prefab: units into UnitManager.allUnits, all that the server spawns into the
        // NetworkManager's prefab list, the hp bar into PrefabStorage.
        public static void Register(NetworkManager network, UnitManager unitManager, PrefabStorage storage)
        {
            s_Network = network;
            // Raised only for the duration of the build; the finally block lowers it again even
            // when a builder throws.
            Engine.BuildingAssets = true;
            try
            {
                storage.UnitViewUIPrefab = UnitViewUIPrefab();
                // Created before the unit builders in the list below, because Unit<T> hands it to
                // each unit.
                s_Explosion = new GameObject("Explosion");

                // One generic projectile shared by the Scout, Tank, Engineer, Rocket Launcher,
                // Infantry Squad and Bunker weapons. Only the Artillery gets the incendiary shell.
                GameObject projectile = ProjectilePrefab<Projectile>("Projectile");
                ProjectileFire shell = ProjectilePrefab<ProjectileFire>("IncendiaryShell").GetComponent<ProjectileFire>();
                shell.fireEffect = EffectPrefab("FireEffect", "fire");
                shell.fireDuration = 5f;
                shell.fireDamagePerSecond = 5f;
                GameObject rocket = NetworkPrefab("Rocket");
                // The rocket carries no Projectile component, only a trigger box 2 long on z.
                // AttackRocketLaunch receives it as its projectile.
                Collider(rocket, Vector3.zero, new Vector3(0.5f, 0.5f, 2f)).isTrigger = true;

                // The Barricade comes last in this list, but the Engineer's BuildUnit refers to it
                // only by id 300, so it needs no earlier reference.
                unitManager.allUnits.AddRange(new UnitData[]
                {
                    ScoutPrefab(projectile),
                    TankPrefab(projectile),
                    ArtilleryPrefab(shell.gameObject),
                    EngineerPrefab(projectile),
                    RocketLauncherPrefab(projectile, rocket),
                    InfantrySquadPrefab(projectile),
                    CapturePointPrefab(),
                    BunkerPrefab(projectile),
                    BarricadePrefab(),
                });
            }
            finally
            {
                Engine.BuildingAssets = false;
            }
        }

        // ---- units ----

        private static UnitData ScoutPrefab(GameObject projectile)
        {
            // Scout: 60 health, sight radius 5, and shortName "SCO" from Unit<T>.
            UnitData unit = Unit<UnitData>("Scout", Scout, 60, 5);
            GameObject tower = Child(unit.gameObject, "tower", new Vector3(0f, 6f, 0f));
            GameObject firePoint = Child(tower, "firePoint", new Vector3(0f, 0f, 3f));
            unit.tower = tower.transform;

            // After the name and hint, the Command arguments are the fixed cost, cost per cell and
            // distance per step, then an optional cooldown; for Move here they are 0, 5 and 5.
            Move move = Command<Move>(unit, 1, "Move", "Select a cell to drive to", 0, 5, 5);
            AttackSimple attack = Command<AttackSimple>(unit, 2, "Fire", "Select a cell to fire at", 10, 2, 4);
            // Scout gun: 10 power on its active step and 5 passive, with at most 3 active and 2
            // passive shots.
            Weapon(attack, projectile, firePoint, 10f, 5f, 3, 2);
            Assault assault = Command<Assault>(unit, 3, "Assault", "Drive, then guard and shoot back", 10, 6, 3, cooldown: Assault.MinCooldown);
            // Assault fires through this same Fire component, so the weapon values above apply to
            // both.
            assault.attackCommand = attack;
            Scan scan = Command<Scan>(unit, 4, "Scan", "Select a far cell to look at this turn", 5, 1, 0);
            scan.ScanRadius = 2;
            scan.scanEffect = EffectPrefab("ScanEffect", "scan");
            Command<Guard>(unit, 5, "Guard", "Fire at the first enemy that moves in range", 5, 0, 0);
            Deactivate deactivate = Command<Deactivate>(unit, 6, "Deactivate", "Select a cell: a unit there loses its orders", 15, 1, 3, cooldown: Deactivate.DefaultCooldown);
            deactivate.moveCommand = move;
            deactivate.deactivateEffect = EffectPrefab("DeactivateEffect", "deactivate");
            return unit;
        }

        private static UnitData TankPrefab(GameObject projectile)
        {
            UnitData unit = Unit<UnitData>("Tank", Tank, 120, 4);
            GameObject tower = Child(unit.gameObject, "tower", new Vector3(0f, 6f, 0f));
            GameObject left = Child(tower, "firePointL", new Vector3(-1f, 0.5f, 4f));
            GameObject right = Child(tower, "firePointR", new Vector3(1f, 0.5f, 4f));
            unit.tower = tower.transform;

            Command<Move>(unit, 1, "Move", "Select a cell to drive to", 0, 10, 3);
            MoveAndAttack moveAndAttack = Command<MoveAndAttack>(unit, 2, "Move and fire", "Drive and fire at enemies on the way", 0, 12, 3);
            AttackTwinGuns guns = Command<AttackTwinGuns>(unit, 3, "Twin guns", "Select a cell to fire at", 15, 2, 5);
            // No single fire point here; the twin guns get the left and right points next.
            Weapon(guns, projectile, null, 15f, 8f, 3, 2);
            guns.firePointLeft = left;
            guns.firePointRight = right;
            // Move and fire uses the twin guns component as its attack, as Guard axes does below.
            moveAndAttack.attackCommand = guns;
            // Set up field by field rather than through Weapon; it fires from the left barrel
            // point.
            AttackDiagonal line = Command<AttackDiagonal>(unit, 4, "Line fire", "Select a direction: the first enemy on the line is hit", 0, 3, 5);
            line.attackPower = 20f;
            line.maxAttacksForActiveStep = 3;
            line.projectileSpeed = 80f;
            line.firePoint = left;
            line.projectile = projectile;
            GuardAxes axes = Command<GuardAxes>(unit, 5, "Guard axes", "Fire at enemies on the six axes", 10, 0, 5, cooldown: 1);
            axes.attackCommand = guns;
            // The Tank is the only unit here whose Guard starts enabled.
            Command<Guard>(unit, 6, "Guard", "Fire at the first enemy that moves in range", 5, 0, 0).ByDefaultEnabled = true;
            return unit;
        }

        private static UnitData ArtilleryPrefab(GameObject shell)
        {
            // ArtileryUnit also holds the support transform, which starts inactive.
            ArtileryUnit unit = Unit<ArtileryUnit>("Artillery", Artillery, 80, 3);
            GameObject tower = Child(unit.gameObject, "tower", new Vector3(0f, 5f, 0f));
            GameObject firePoint = Child(tower, "firePoint", new Vector3(0f, 2f, 5f));
            GameObject support = Child(unit.gameObject, "support", Vector3.zero);
            support.SetActive(false);   // свёрнута
            unit.tower = tower.transform;
            unit.support = support.transform;

            Move move = Command<Move>(unit, 1, "Move", "Select a cell to drive to", 0, 10, 2);
            Unfold unfold = Command<Unfold>(unit, 2, "Unfold / fold", "Deploy for firing, or fold to drive", 5, 0, 0);
            unfold.needTarget = false;
            unfold.moveCommand = move;
            // Barrage reaches cells 3 to 10 away, matching its per-step distance of 10, and takes
            // up to three cells.
            AttackBallistic barrage = Command<AttackBallistic>(unit, 3, "Barrage", "Select up to three cells far away", 0, 2, 10);
            barrage.attackPower = 40f;
            barrage.minDistance = 3;
            barrage.maxDistance = 10;
            barrage.maxCellsToSelect = 3;
            barrage.neighborRange = 2;
            barrage.apexHeight = 40f;
            barrage.ballisticSpeed = 60f;
            barrage.firePoint = firePoint;
            barrage.projectile = shell;
            barrage.shootEffect = new GameObject("MuzzleFlash");
            barrage.unfoldCommand = unfold;
            FoldAndMove foldAndMove = Command<FoldAndMove>(unit, 4, "Fold and move", "Fold, then drive", 0, 10, 2);
            foldAndMove.FoldCost = 5;

            // свёрнута: едет, развёрнута: стреляет
            unfold.foldActiveCommands = new List<UnitCommand> { unfold, move };
            // Unfold is in both lists, so it can always switch modes. Move is only in the folded
            // list; Barrage and Fold and move are only in the unfolded one.
            unfold.unfoldActiveCommands = new List<UnitCommand> { unfold, barrage, foldAndMove };
            barrage.canExecute.Value = false;
            // These two start unable to execute, matching the folded list above. Move and Unfold
            // keep their default.
            foldAndMove.canExecute.Value = false;
            return unit;
        }

        private static UnitData EngineerPrefab(GameObject projectile)
        {
            UnitData unit = Unit<UnitData>("Engineer", Engineer, 70, 4);
            GameObject tower = Child(unit.gameObject, "tower", new Vector3(0f, 5f, 0f));
            GameObject firePoint = Child(tower, "firePoint", new Vector3(0f, 0f, 3f));
            unit.tower = tower.transform;

            Move move = Command<Move>(unit, 1, "Move", "Select a cell to drive to", 0, 8, 4);
            Repair repair = Command<Repair>(unit, 2, "Repair", "Select an ally next to the path's end", 0, 10, 4);
            repair.healAdd = 15f;
            repair.moveCommand = move;
            repair.healEffect = EffectPrefab("HealEffect", "heal");
            // Builds the Barricade prefab by its id 300, with totalQnt starting at 2.
            BuildUnit build = Command<BuildUnit>(unit, 3, "Build barricade", "Select a free cell next to the path's end", 0, 20, 4);
            build.unitToBuildId = Barricade;
            build.moveCommand = move;
            build.totalQnt.Value = 2;
            AttackAlternative flamer = Command<AttackAlternative>(unit, 4, "Flamethrower", "Select up to three adjacent cells", 0, 5, 2);
            // Flamethrower: 15 active power, with 0 passive power and 0 passive shots.
            Weapon(flamer, projectile, firePoint, 15f, 0f, 3, 0);
            return unit;
        }

        private static UnitData RocketLauncherPrefab(GameObject projectile, GameObject rocket)
        {
            UnitData unit = Unit<UnitData>("Rocket Launcher", RocketLauncher, 90, 4);
            GameObject tower = Child(unit.gameObject, "tower", new Vector3(0f, 5f, 0f));
            GameObject firePoint = Child(tower, "firePoint", new Vector3(0f, 1f, 3f));
            // A second point, higher and behind the turret: rockets leave from here, while salvo
            // shots leave from the turret's firePoint.
            GameObject launcher = Child(unit.gameObject, "launcher", new Vector3(0f, 7f, -2f));
            unit.tower = tower.transform;

            Command<Move>(unit, 1, "Move", "Select a cell to drive to", 0, 10, 3);
            AttackRocketLaunch rockets = Command<AttackRocketLaunch>(unit, 2, "Rocket strike", "Select up to three cells: rockets fall next turn", 0, 1, 0, cooldown: 2);
            rockets.maxAttacksForActiveStep = 3;
            rockets.CanAttackNeighboorCells = 2;
            rockets.attackPower = 50f;
            rockets.attackDelay = 3f;
            rockets.firePoint = launcher;
            rockets.projectile = rocket;
            // Rocket explosions are a network prefab, unlike the shared s_Explosion.
            rockets.explosureEffect = NetworkPrefab("RocketExplosion");
            MultiCellAttack salvo = Command<MultiCellAttack>(unit, 3, "Salvo", "Select up to three cells close to each other", 0, 1, 6);
            Weapon(salvo, projectile, firePoint, 15f, 0f, 3, 0);
            salvo.CanAttackNeighboorCells = 2;
            return unit;
        }

        private static UnitData InfantrySquadPrefab(GameObject projectile)
        {
            SoldierSquad squad = Unit<SoldierSquad>("Infantry Squad", InfantrySquad, 60, 4);
            squad.gameObject.AddComponent<SquadView>();
            // Six soldiers in slots 0 to 5, each starting with maxHealth / maxSoldiers = 60 / 6 =
            // 10 health.
            squad.maxSoldiers = 6;
            for (int slot = 0; slot < squad.maxSoldiers; slot++)
                squad.soldiers.Add(new SoldierState { slotIndex = slot, health = squad.maxHealth / squad.maxSoldiers });

            Command<GroupMove>(squad, 1, "Move", "Select a cell or a building to enter", 0, 6, 3);
            GroupMoveAndAttack moveAndAttack = Command<GroupMoveAndAttack>(squad, 2, "Advance", "Move and fire at enemies on the way", 0, 8, 3);
            GroupAttack rifles = Command<GroupAttack>(squad, 3, "Rifles", "Select a cell to fire at", 10, 2, 3);
            Weapon(rifles, projectile, null, 2f, 1f, 3, 2);
            // Overrides Weapon's attack queue of 2 with 1; the bunker windows do the same.
            rifles.attackQueue = 1f;
            rifles.AttackGroupModify = false;
            rifles.keepAnimationBetweenQueues = true;
            moveAndAttack.attackCommand = rifles;
            Command<Guard>(squad, 4, "Guard", "Fire at the first enemy that moves in range", 5, 0, 0);
            return squad;
        }

        private static UnitData CapturePointPrefab()
        {
            IsCapturable point = Unit<IsCapturable>("Capture Point", CapturePoint, 100, 2);
            Building(point);
            // Reshapes the 8 x 10 x 8 box from Unit<T> to 8 x 2 x 8 centred at height 1, so it
            // reaches only 2 high instead of 10.
            BoxCollider flag = point.GetComponent<BoxCollider>();   // низкая: не заслоняет выстрелы над собой
            flag.center = new Vector3(0f, 1f, 0f);
            flag.size = new Vector3(8f, 2f, 8f);
            point.isImmortal = true;
            point.scoreAddToOwner = 10;
            point.captureRadius = 1;
            point.turnsToCapture = 2;
            return point;
        }

        private static UnitData BunkerPrefab(GameObject projectile)
        {
            GarrisonBuilding bunker = Unit<GarrisonBuilding>("Bunker", Bunker, 250, 3);
            Building(bunker);
            // Only the Infantry Squad (id 555) may enter, and it is also the type deployed from
            // the bunker.
            bunker.canContainUnitTypes.Add(InfantrySquad);
            bunker.maxSoldiers = 6;
            bunker.deployGroupUnitTypeId = InfantrySquad;

            LeaveContainer leave = Command<LeaveContainer>(bunker, 1, "Leave", "Select a path out of the building", 0, 6, 3);
            GroupAttackFromBuilding windows = Command<GroupAttackFromBuilding>(bunker, 2, "Fire from windows", "Select cells to fire at, one per soldier", 5, 0, 4);
            Weapon(windows, projectile, null, 2f, 1f, 3, 2);
            windows.attackQueue = 1f;
            // The four corners sit 5 out on x and z at height 11. They are named firePos0 to
            // firePos3, because Count is read before Add, so each name takes the index its
            // position gets.
            foreach (Vector3 corner in new[] { new Vector3(-5f, 11f, -5f), new Vector3(5f, 11f, -5f), new Vector3(-5f, 11f, 5f), new Vector3(5f, 11f, 5f) })
                windows.FirePositions.Add(Child(bunker.gameObject, "firePos" + windows.FirePositions.Count, corner));
            // пустое здание: команды откроются, когда войдут бойцы
            leave.canExecute.Value = false;
            windows.canExecute.Value = false;
            return bunker;
        }

        private static UnitData BarricadePrefab()
        {
            // No commands; 150 health and sight radius 1.
            Building barricade = Unit<Building>("Barricade", Barricade, 150, 1);
            Building(barricade);
            return barricade;
        }

        // ---- parts ----

        private static T Unit<T>(string name, int id, float maxHealth, int visibilityRadius) where T : UnitData
        {
            GameObject go = NetworkPrefab(name);
            // A box 8 x 10 x 8 centred 5 up, so it spans from the ground to height 10; the capture
            // point shrinks it afterwards.
            Collider(go, new Vector3(0f, 5f, 0f), new Vector3(8f, 10f, 8f));
            go.AddComponent<NetworkTransform>();   // клиенты видят, как юнит едет и поворачивается
            T unit = go.AddComponent<T>();
            unit.unitName = name;
            // Takes the first three letters, upper-cased: "Rocket Launcher" gives "ROC". The name
            // needs at least three characters.
            unit.shortName = name.Substring(0, 3).ToUpperInvariant();
            unit.unitID = id;
            unit.maxHealth = maxHealth;
            // Units start at full health.
            unit.CurrentHealth.Value = maxHealth;
            unit.visibilityRadius = visibilityRadius;
            unit.explosureEffect = s_Explosion;
            return unit;
        }

        // здание карты: не продаётся и не решает исход матча
        private static void Building(UnitData unit)
        {
            // Used for the capture point, bunker and barricade. Clearing UnitInShop keeps them out
            // of the shop that BattleScene builds from this flag.
            unit.isBuilding = true;
            unit.UnitInShop = false;
            unit.isImportantToWin = false;
        }

        private static T Command<T>(UnitData unit, int iconPos, string displayName, string hint, int fixCost, int costPerCell, int maxDistance, int cooldown = 0) where T : UnitCommand
        {
            T command = unit.gameObject.AddComponent<T>();
            command.iconPos = iconPos;
            command.DisplayName = displayName;
            command.Hint = hint;
            // Description gets the same text as Hint.
            command.Description = hint;
            command.FixCost = fixCost;
            command.CostPerCell = costPerCell;
            command.MaxDistanceForStep = maxDistance;
            command.Cooldown = cooldown;
            return command;
        }

        private static void Weapon(AttackSimple attack, GameObject projectile, GameObject firePoint, float power, float passivePower, int activeAttacks, int passiveAttacks)
        {
            attack.projectile = projectile;
            attack.firePoint = firePoint;
            attack.attackPower = power;
            attack.attackPowerPassive = passivePower;
            attack.maxAttacksForActiveStep = activeAttacks;
            attack.maxAttacksForPassiveStep = passiveAttacks;
            // Every weapon set up through here gets attack queue 2 and projectile speed 80.
            // Callers override these afterwards where they need other values.
            attack.attackQueue = 2f;
            attack.projectileSpeed = 80f;
        }

        private static GameObject ProjectilePrefab<T>(string name) where T : Projectile
        {
            GameObject go = NetworkPrefab(name);
            // A 0.3 trigger cube for hits, plus the Projectile component of type T.
            Collider(go, Vector3.zero, new Vector3(0.3f, 0.3f, 0.3f)).isTrigger = true;
            go.AddComponent<T>();
            return go;
        }

        // эффект на клетке, видимый по туману войны
        private static GameObject EffectPrefab(string name, string objectName)
        {
            GameObject go = NetworkPrefab(name);
            // Each effect is told apart by its objectName, e.g. "fire" for the incendiary shell's
            // FireEffect.
            go.AddComponent<SomeNetworkObject>().objectName = objectName;
            return go;
        }

        private static GameObject NetworkPrefab(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<NetworkObject>();
            // Every prefab passes through here, so s_Network must already be set; Register sets it
            // first.
            s_Network.AddNetworkPrefab(go);
            return go;
        }

        private static BoxCollider Collider(GameObject go, Vector3 center, Vector3 size)
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            return box;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            // worldPositionStays is false and the local position is set afterwards, so the child
            // sits at that offset from its parent.
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        // полоска здоровья и кольцо владельца над юнитом
        private static UnitViewUI UnitViewUIPrefab()
        {
            var go = new GameObject("UnitViewUI");
            go.AddComponent<Canvas>();
            UnitViewUI view = go.AddComponent<UnitViewUI>();
            Image fill = Child(go, "HealthFill", Vector3.zero).AddComponent<Image>();
            fill.color = Color.green;
            view.healthFill = fill;
            // The owner ring sits 14 below the health fill, which is at the origin. Neither this
            // object nor its images are network prefabs.
            view.ownerRing = Child(go, "OwnerRing", new Vector3(0f, -14f, 0f)).AddComponent<Image>();
            return view;
        }
    }
}
