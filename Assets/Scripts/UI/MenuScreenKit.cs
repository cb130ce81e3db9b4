/*
 * Static helpers shared by the UI Toolkit menu screens. They cover status text with an error
 * class, credits, countdowns, repair waits, unit card heads, durability bars, attribute lines and
 * quitting. Text helpers join non-empty parts with a middle dot. Unit data comes from UnitManager
 * and UnitSelectCatalog. EnsureUnitCatalogAsync only logs server unit types that have no prefab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Assets.Scripts.NakamaDir;
using Assets.Scripts.Units;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI
{
    /// <summary>
    /// Общие мелочи экранов меню: строка статуса, форматирование кредитов и
    /// времени, карточки юнитов, выход из игры.
    /// </summary>
    public static class MenuScreenKit
    {
        private const string StatusErrorClass = "mm-status--error";
        private const string PartSeparator = " · ";

        /// <summary>Null-safe: пишет текст и включает класс ошибки.</summary>
        public static void SetStatus(Label label, string text, bool isError = false)
        {
            if (label == null)
                return;
            label.text = text ?? "";
            // The error class is toggled both ways, so one label can switch between normal and
            // error text on later calls.
            label.EnableInClassList(StatusErrorClass, isError);
        }

        /// <summary>Выход из игры: панель блокируется, пока приложение закрывается.</summary>
        public static void RequestQuit(VisualElement panel, Label status)
        {
            SetStatus(status, "Quitting...");
            // Disabling the panel keeps it from taking more input while the application shuts
            // down. In the editor, Application.Quit does nothing, so the panel stays disabled.
            panel?.SetEnabled(false);
            Application.Quit();
        }

        /// <summary>«12 500 cr» — разряды через пробел.</summary>
        public static string Credits(long amount)
        {
            // N0 in the invariant culture separates thousands with commas, which are then replaced
            // by spaces. For example, 12500 becomes "12,500", then "12 500 cr".
            return amount.ToString("N0", CultureInfo.InvariantCulture).Replace(",", " ") + " cr";
        }

        /// <summary>Шапка карточки: портрет типа (unitType ≤ 0 — без портрета), заголовок, подзаголовок, значок.</summary>
        public static VisualElement CardHead(int unitType, string title, string subtitle, string badge)
        {
            var head = new VisualElement();
            head.AddToClassList("mm-card-head");
            // Types of zero or below get no portrait.
            if (unitType > 0)
            {
                var portrait = new Image { sprite = UnitSelectCatalog.IconFor(unitType) };
                portrait.AddToClassList("mm-card-portrait");
                head.Add(portrait);
            }
            AddLabel(head, title, "mm-card-title");
            AddLabel(head, subtitle, "mm-card-subtitle");
            AddLabel(head, badge, "mm-card-badge");
            return head;
        }

        private static void AddLabel(VisualElement parent, string text, string className)
        {
            // Null or empty parts add no label, so callers can pass null for any part.
            if (string.IsNullOrEmpty(text))
                return;
            var label = new Label(text);
            label.AddToClassList(className);
            parent.Add(label);
        }

        /// <summary>Позывной юнита, а если его нет — имя типа.</summary>
        public static string CallSign(InventoryUnit unit)
        {
            if (unit == null)
                return "";
            // Names that are empty or whitespace-only also fall back to the type name.
            return string.IsNullOrWhiteSpace(unit.name) ? UnitSelectCatalog.TypeName(unit.unit_type) : unit.name;
        }

        /// <summary>Прочность ниже максимума (изношенные до конца — тоже).</summary>
        public static bool IsWorn(InventoryUnit unit)
        {
            // A null unit counts as not worn.
            return unit != null && unit.durability < unit.max_durability;
        }

        /// <summary>Догружает в UnitManager все известные серверу типы юнитов; не бросает.</summary>
        public static async Task EnsureUnitCatalogAsync()
        {
            try
            {
                UnitCatalogResponse catalog = await MyNakamaManager.Instance.GetUnitCatalogAsync("");
                // A missing catalog or missing UnitManager ends quietly. Any exception is caught
                // and logged below, so callers need no try block.
                if (catalog?.units == null || UnitManager.Instance == null)
                    return;
                foreach (UnitCatalogEntry entry in catalog.units)
                {
                    // Префабы всех типов уже в UnitManager; незнакомый тип показывается как «Unit N».
                    if (UnitManager.Instance.GetUnitByID(entry.unit_type) == null)
                        Debug.LogWarning($"[MenuScreenKit] unit type {entry.unit_type} of the server has no prefab in this build");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[MenuScreenKit] unit catalog: " + ex.Message);
            }
        }

        /// <summary>Сколько ждать бесплатного ремонта: бои или время, что раньше.</summary>
        public static string RepairWait(InventoryUnit unit, long secondsLeft)
        {
            // A null unit counts as zero battles left, which leaves only the time condition.
            int battles = unit != null ? unit.repair_battles_left : 0;
            bool byBattles = battles > 0;
            bool byTime = secondsLeft > 0;

            // For example, 2 battles and 3725 seconds give "2 battles or 1h 02m left". When both
            // counts are zero, the text is "almost done".
            if (byBattles && byTime)
                return $"{Battles(battles)} or {Countdown(secondsLeft)} left";
            if (byBattles)
                return $"{Battles(battles)} left";
            if (byTime)
                return $"{Countdown(secondsLeft)} left";
            return "almost done";
        }

        /// <summary>«2d 03h», «1h 05m», «4m 09s», «9s».</summary>
        public static string Countdown(long seconds)
        {
            if (seconds < 0)
                seconds = 0;

            // Only the two largest units are shown. For example, 183845 seconds gives days 2,
            // hours 51 % 24 = 3 and minutes 3064 % 60 = 4, so the result is "2d 03h".
            long days = seconds / 86400;
            long hours = seconds / 3600 % 24;
            long minutes = seconds / 60 % 60;
            long secs = seconds % 60;

            if (days > 0)
                return $"{days}d {hours:00}h";
            if (hours > 0)
                return $"{hours}h {minutes:00}m";
            if (minutes > 0)
                return $"{minutes}m {secs:00}s";
            return $"{secs}s";
        }

        public static string Stars(int stars)
        {
            return stars > 0 ? new string('★', stars) : "";
        }

        /// <summary>Шкала прочности с отметкой минимума, ниже которого юнит не идёт в бой.</summary>
        public static VisualElement DurabilityBar(int dur, int minDur, int maxDur)
        {
            // Using a floor of 1 avoids dividing by zero when maxDur is 0 or negative. The fill
            // width and the minimum mark are clamped to 0–100 percent. For example, dur 30, minDur
            // 20 and maxDur 80 give a 37.5% fill and a mark at 25%.
            float max = Math.Max(1, maxDur);
            var bar = new VisualElement();
            bar.AddToClassList("mm-durability");
            bar.EnableInClassList("mm-durability--low", dur < minDur);
            var fill = new VisualElement();
            fill.AddToClassList("mm-durability-fill");
            fill.style.width = Length.Percent(Mathf.Clamp01(dur / max) * 100f);
            bar.Add(fill);
            var minMark = new VisualElement();
            minMark.AddToClassList("mm-durability-min");
            minMark.style.left = Length.Percent(Mathf.Clamp01(minDur / max) * 100f);
            bar.Add(minMark);
            bar.Add(new Label($"{dur} / {maxDur}"));
            return bar;
        }

        /// <summary>Характеристики типа одной строкой; может быть "".</summary>
        public static string TypeAttributes(int unitType)
        {
            UnitData unit = UnitManager.Instance != null ? UnitManager.Instance.GetUnitByID(unitType) : null;
            if (unit == null)
                return "";
            // Health is rounded to a whole number, and tags follow the vision value.
            var parts = new List<string> { $"HP {Mathf.RoundToInt(unit.maxHealth)}", $"vision {unit.visibilityRadius}" };
            if (unit.unitTags != null)
                parts.AddRange(unit.unitTags);
            return JoinParts(parts.ToArray());
        }

        /// <summary>Непустые части через « · ».</summary>
        public static string JoinParts(params string[] parts)
        {
            if (parts == null)
                return "";

            var kept = new List<string>();
            foreach (string part in parts)
            {
                // Whitespace-only parts are dropped and the kept parts are trimmed. For example,
                // "A", " ", " B " gives "A · B".
                if (!string.IsNullOrWhiteSpace(part))
                    kept.Add(part.Trim());
            }
            return string.Join(PartSeparator, kept);
        }

        private static string Battles(int count)
        {
            return count == 1 ? "1 battle" : $"{count} battles";
        }
    }
}
