/*
 * Turns four unit sources into lists of SquadPickItem cards: shop types from UnitManager, server
 * catalog entries, the player's garage inventory and units of an existing lobby. Shop and catalog
 * cards carry no GlobalUnitId and are not unique; garage cards are unique and carry stars,
 * durability and availability; lobby cards are unique only when they have an id. Each builder
 * returns an empty list rather than null on missing input. Display names fall back to TypeName,
 * which asks UnitManager for a name and otherwise prints "Unit N".
 */
using System.Collections.Generic;
using Assets.Scripts.NakamaDir;
using Assets.Scripts.Units;
using UnityEngine;

namespace Assets.Scripts.UI
{
    // Строит пулы карточек на выбор: тип юнита (магазин), юниты из каталога, юниты гаража.
    public static class UnitSelectCatalog
    {
        // Пул юнитов магазина (UnitManager): выбор типа юнита, без durability/звёзд.
        // Уникальной сущности за типом нет (тип = стартовый боец) — GlobalUnitId пуст.
        public static List<SquadPickItem> BuildTypePool()
        {
            List<SquadPickItem> pool = new List<SquadPickItem>();
            UnitManager um = UnitManager.Instance;
            // A missing manager yields an empty list plus a warning, not an exception.
            if (um == null || um.allUnits == null)
            {
                Debug.LogWarning("[UnitSelectCatalog] UnitManager недоступен — список юнитов пуст. Проверьте, что BootstrapScene грузится первой и её UnitManager переживает смену сцены.");
                return pool;
            }
            foreach (UnitData unit in um.allUnits)
            {
                // Null entries are skipped along with units not flagged for the shop.
                if (unit == null || !unit.UnitInShop) continue; // не в магазине — не предлагаем
                pool.Add(new SquadPickItem
                {
                    GlobalUnitId = "",
                    UnitType = unit.unitID,
                    TypeLabel = TypeName(unit.unitID),
                    Name = TypeName(unit.unitID),
                    Summary = TypeSummary(unit),
                    Unique = false
                });
            }
            return pool;
        }

        // Пул юнитов из каталога Nakama (unit:catalog): выбор типа + HP/обзор, без гаража.
        // Уникальной сущности за типом нет — GlobalUnitId пуст.
        public static List<SquadPickItem> BuildCatalogPool(UnitCatalogResponse catalog)
        {
            List<SquadPickItem> pool = new List<SquadPickItem>();
            // HP and vision here come from the server entry, not from local UnitData.
            if (catalog == null || catalog.units == null) return pool;
            foreach (UnitCatalogEntry entry in catalog.units)
            {
                pool.Add(new SquadPickItem
                {
                    GlobalUnitId = "",
                    UnitType = entry.unit_type,
                    TypeLabel = TypeName(entry.unit_type),
                    Name = TypeName(entry.unit_type),
                    Summary = $"HP {entry.max_health} · vision {entry.visibility_radius}",
                    Unique = false
                });
            }
            return pool;
        }

        // Пул юнитов из гаража (unit:get_inventory). catalog — каталог для HP/обзора
        // в подписи карточки (может быть null).
        public static List<SquadPickItem> BuildGaragePool(InventoryResponse inventory, UnitCatalogResponse catalog = null)
        {
            List<SquadPickItem> pool = new List<SquadPickItem>();
            if (inventory == null || inventory.units == null) return pool;
            foreach (InventoryUnit unit in inventory.units)
            {
                // Name falls back to the type name when the garage name is empty, and Available
                // simply mirrors ready.
                pool.Add(new SquadPickItem
                {
                    GlobalUnitId = unit.global_unit_id,
                    UnitType = unit.unit_type,
                    TypeLabel = TypeName(unit.unit_type),
                    Name = string.IsNullOrEmpty(unit.name) ? TypeName(unit.unit_type) : unit.name,
                    Summary = GarageSummary(unit, catalog),
                    Stars = unit.stars,
                    Durability = unit.durability,
                    MaxDurability = unit.max_durability,
                    Available = unit.ready, // ready: не в починке и не сломан
                    UnavailableReason = UnavailableReason(unit),
                    Unique = true
                });
            }
            return pool;
        }

        // Причина недоступности гаражного юнита.
        private static string UnavailableReason(InventoryUnit unit)
        {
            // A ready unit gets an empty reason.
            if (unit.ready) return "";
            // Repair is checked first, so a unit that is both in repair and worn out is reported
            // as in the workshop.
            if (unit.in_repair)
                return $"in the workshop · {MenuScreenKit.RepairWait(unit, unit.repair_seconds_left)}";
            // Any other not-ready unit is reported as worn out; for example durability 0 of 100
            // gives "worn out 0/100 · send it to the workshop".
            return $"worn out {unit.durability}/{unit.max_durability} · send it to the workshop";
        }

        // Юниты уже созданного лобби.
        public static List<SquadPickItem> FromLobbyUnits(LobbyUnit[] units)
        {
            List<SquadPickItem> pool = new List<SquadPickItem>();
            if (units == null) return pool;
            foreach (LobbyUnit unit in units)
            {
                // Lobby cards leave Available and UnavailableReason unset; Unique depends only on
                // whether the unit has a global id.
                pool.Add(new SquadPickItem
                {
                    GlobalUnitId = unit.global_unit_id,
                    UnitType = unit.unit_type,
                    TypeLabel = TypeName(unit.unit_type),
                    Name = string.IsNullOrEmpty(unit.name) ? TypeName(unit.unit_type) : unit.name,
                    Summary = $"durability {DurabilityText(unit.durability, unit.max_durability)}",
                    Stars = unit.stars,
                    Durability = unit.durability,
                    MaxDurability = unit.max_durability,
                    Unique = !string.IsNullOrEmpty(unit.global_unit_id)
                });
            }
            return pool;
        }

        // Спрайт боевого юнита по типу (UnitData.icon1).
        public static Sprite IconFor(int unitType)
        {
            // Returns null when the manager is missing or the type is unknown.
            UnitData data = UnitManager.Instance != null ? UnitManager.Instance.GetUnitByID(unitType) : null;
            return data != null ? data.icon1 : null;
        }

        // Имя типа юнита; если имени нет — «Unit N».
        public static string TypeName(int unitType)
        {
            UnitData data = UnitManager.Instance != null ? UnitManager.Instance.GetUnitByID(unitType) : null;
            // Example: type 7 with no data or an empty unitName gives "Unit 7".
            return data != null && !string.IsNullOrEmpty(data.unitName) ? data.unitName : $"Unit {unitType}";
        }

        // Подпись каталога магазина: живучесть, обзор, геймплейные теги.
        private static string TypeSummary(UnitData unit)
        {
            // maxHealth is rounded for display; with tags the result looks like "HP 150 · vision
            // 12 · tagA, tagB", without tags the tag part is omitted.
            string summary = $"HP {Mathf.RoundToInt(unit.maxHealth)} · vision {unit.visibilityRadius}";
            if (unit.unitTags != null && unit.unitTags.Count > 0)
                summary += " · " + string.Join(", ", unit.unitTags);
            return summary;
        }

        // Подпись гаражной карточки: прочность + характеристики типа из каталога.
        private static string GarageSummary(InventoryUnit unit, UnitCatalogResponse catalog)
        {
            string summary = $"durability {DurabilityText(unit.durability, unit.max_durability)}";
            // Example: durability 42 of 100, a catalog entry with HP 200 and vision 8, and 3
            // battles give "durability 42 / 100 · HP 200 · vision 8 · battles 3".
            UnitCatalogEntry entry = CatalogEntry(catalog, unit.unit_type);
            if (entry != null)
                summary += $" · HP {entry.max_health} · vision {entry.visibility_radius}";
            // Units with no battles omit the battle count.
            if (unit.battles > 0)
                summary += $" · battles {unit.battles}";
            return summary;
        }

        // «42 / 100» — текущая прочность к максимуму; max 0 — только текущая.
        private static string DurabilityText(int durability, int maxDurability)
        {
            // Any max of zero or below shows only the current value.
            return maxDurability > 0 ? $"{durability} / {maxDurability}" : durability.ToString();
        }

        private static UnitCatalogEntry CatalogEntry(UnitCatalogResponse catalog, int unitType)
        {
            if (catalog == null || catalog.units == null) return null;
            // Linear scan; on duplicate unit types the first entry wins, and a null catalog or no
            // match returns null.
            foreach (UnitCatalogEntry entry in catalog.units)
                if (entry.unit_type == unitType) return entry;
            return null;
        }
    }
}
