/*
 * Draws a line chart for UI Toolkit. SetSeries keeps the non-null series that have points,
 * computes one X range of rounded round numbers and a Y ceiling shared by all of them, rebuilds
 * the axis labels and asks for a repaint. The repaint callback maps every point through ToScreen
 * into the padded plot rect and strokes the grid, the axes, each polyline and, for short series,
 * dots. Labels are child Label elements placed with absolute coordinates and rebuilt on every
 * geometry change. The Y axis always starts at zero.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI.MatchStats
{
    /// <summary>
    /// Нативный линейный график для UI Toolkit (Unity 6 не имеет встроенного виджета
    /// графиков): подписи делений — Label-ы с классом USS, а сетка, оси и данные
    /// рисуются генератором визуального содержимого через Painter2D. Данные задаются
    /// через SetSeries.
    /// </summary>
    public class MatchChartElement : VisualElement
    {
        public class Series
        {
            public string Name = "";
            public Color Color = Color.white;
            /// <summary>
            /// Points are joined in list order and are not sorted by x, so callers must add them in
            /// round order.
            /// </summary>
            public readonly List<Vector2> Points = new List<Vector2>(); // x — номер раунда, y — значение
        }

        /// <summary>
        /// The paddings leave room for labels: Y labels sit in a box PadLeft - 6 wide left of the
        /// plot, and X labels sit 4 below its bottom edge.
        /// </summary>
        const float PadLeft = 46f;
        const float PadRight = 14f;
        const float PadTop = 14f;
        const float PadBottom = 22f;
        const int GridLines = 4;
        const float LineWidth = 2f;
        const float DotRadius = 2.5f;
        const int MaxDotsToDraw = 60; // кружок на каждой точке — только пока ряд не огромный

        readonly List<Series> series = new List<Series>();
        readonly List<Label> ticks = new List<Label>();
        /// <summary>
        /// yMax, xMin and xMax are shared by ToScreen and LayoutTicks and are only meaningful after
        /// RecalculateRange.
        /// </summary>
        float yMax = 1f;
        int xMin = 0;
        int xMax = 1;

        /// <summary>Целочисленные юниты (потерянные/сбитые) — подписи как есть;
        /// для денег значения от тысячи подписываются в тысячах с суффиксом "k".</summary>
        public bool IntegerAxis = true;

        public MatchChartElement()
        {
            generateVisualContent += OnGenerateVisualContent;
            // Before layout contentRect is empty, so labels placed earlier would be wrong; each
            // resize rebuilds them from the new plot rect.
            RegisterCallback<GeometryChangedEvent>(_ => LayoutTicks());
        }

        public bool HasData => series.Count > 0;

        /// <summary>Заменяет данные всех серий разом — за один вызов пересчитываются общие
        /// для всех серий оси (диапазоны X и Y).</summary>
        public void SetSeries(IEnumerable<Series> newSeries)
        {
            series.Clear();
            if (newSeries != null)
                foreach (var s in newSeries)
                    if (s != null && s.Points.Count > 0) series.Add(s);

            RecalculateRange();
            // The range must be recalculated before the labels, because LayoutTicks reads yMax,
            // xMin and xMax.
            LayoutTicks();
            MarkDirtyRepaint();
        }

        void RecalculateRange()
        {
            // Starting at 0 means negative values never lower the scale; ToScreen clamps them onto
            // the bottom axis.
            yMax = 0f;
            xMin = int.MaxValue;
            xMax = int.MinValue;
            foreach (var s in series)
                foreach (var p in s.Points)
                {
                    if (p.y > yMax) yMax = p.y;
                    int x = Mathf.RoundToInt(p.x);
                    if (x < xMin) xMin = x;
                    if (x > xMax) xMax = x;
                }
            // With no points the range falls back to 0..1. If every point sits at round 3, then
            // xMin is 3 and xMax becomes 4.
            if (xMin == int.MaxValue) { xMin = 0; xMax = 1; }
            if (xMax <= xMin) xMax = xMin + 1; // иначе LayoutTicks делит на ноль
            yMax = NiceCeiling(yMax);
        }

        // Подпись "500" вместо "337" — ровные значения делений и сами легче читать глазом.
        static float NiceCeiling(float value)
        {
            if (value <= 0f) return 1f;
            // Worked examples: 337 gives magnitude 100 and fraction 3.37, which rounds up to 5, so
            // 500. 2000 gives fraction 2, so 2000. 0.3 gives magnitude 0.1 and fraction 3, so 0.5.
            float magnitude = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(value)));
            float fraction = value / magnitude;
            float niceFraction;
            if (fraction <= 1f) niceFraction = 1f;
            else if (fraction <= 2f) niceFraction = 2f;
            else if (fraction <= 5f) niceFraction = 5f;
            else niceFraction = 10f;
            return niceFraction * magnitude;
        }

        Rect PlotRect()
        {
            // The floor of 1 keeps the plot size positive while the element is still smaller than
            // its paddings.
            float w = Mathf.Max(1f, contentRect.width - PadLeft - PadRight);
            float h = Mathf.Max(1f, contentRect.height - PadTop - PadBottom);
            return new Rect(PadLeft, PadTop, w, h);
        }

        Vector2 ToScreen(Rect plot, Vector2 point)
        {
            // x is not rounded here. With xMin 1, xMax 11 and x 6, tx is 0.5.
            float tx = (point.x - xMin) / (float)(xMax - xMin);
            float ty = Mathf.Clamp01(point.y / yMax);
            return new Vector2(plot.xMin + tx * plot.width, plot.yMax - ty * plot.height); // ось Y экрана сверху вниз
        }

        void OnGenerateVisualContent(MeshGenerationContext context)
        {
            // With no data nothing is drawn at all, not even the axes.
            if (series.Count == 0) return;
            var p = context.painter2D;
            Rect plot = PlotRect();

            // Горизонтальные линии сетки.
            p.strokeColor = new Color(0.31f, 0.49f, 0.58f, 0.25f);
            p.lineWidth = 1f;
            for (int i = 0; i <= GridLines; i++)
            {
                // i = 0 is the bottom edge (value 0) and i = GridLines is the top edge (value
                // yMax).
                float y = plot.yMax - plot.height * i / GridLines;
                p.BeginPath();
                p.MoveTo(new Vector2(plot.xMin, y));
                p.LineTo(new Vector2(plot.xMax, y));
                p.Stroke();
            }

            // Оси.
            p.strokeColor = new Color(0.31f, 0.49f, 0.58f, 0.6f);
            p.BeginPath();
            p.MoveTo(new Vector2(plot.xMin, plot.yMin));
            p.LineTo(new Vector2(plot.xMin, plot.yMax));
            p.LineTo(new Vector2(plot.xMax, plot.yMax));
            p.Stroke();

            foreach (var s in series)
            {
                p.strokeColor = s.Color;
                p.fillColor = s.Color;
                p.lineWidth = LineWidth;
                p.lineJoin = LineJoin.Round;
                p.lineCap = LineCap.Round;

                p.BeginPath();
                for (int i = 0; i < s.Points.Count; i++)
                {
                    Vector2 screen = ToScreen(plot, s.Points[i]);
                    if (i == 0) p.MoveTo(screen);
                    else p.LineTo(screen);
                }
                p.Stroke();

                // Dots use the fillColor set above, so they match the series line.
                if (s.Points.Count <= MaxDotsToDraw)
                    foreach (var point in s.Points)
                    {
                        p.BeginPath();
                        p.Arc(ToScreen(plot, point), DotRadius, Angle.Turns(0f), Angle.Turns(1f));
                        p.Fill();
                    }
            }
        }

        // Рисунок графика процедурный, поэтому подписи осей раскладываются вручную
        // абсолютными координатами относительно области построения.
        void LayoutTicks()
        {
            foreach (var label in ticks) label.RemoveFromHierarchy();
            ticks.Clear();
            // Returning here leaves the element without labels until a later GeometryChangedEvent
            // brings a real size.
            if (series.Count == 0 || contentRect.width <= 1f || contentRect.height <= 1f) return;

            Rect plot = PlotRect();
            for (int i = 0; i <= GridLines; i++)
            {
                float value = yMax * i / GridLines;
                float y = plot.yMax - plot.height * i / GridLines;
                // With yMax 500 the labels read 0, 125, 250, 375 and 500. The -8 offset roughly
                // centres a label on its grid line.
                AddTick(FormatValue(value), 0f, y - 8f, PadLeft - 6f, TextAnchor.MiddleRight);
            }
            AddTick(xMin.ToString(), plot.xMin - 14f, plot.yMax + 4f, 28f, TextAnchor.MiddleCenter);
            AddTick(xMax.ToString(), plot.xMax - 14f, plot.yMax + 4f, 28f, TextAnchor.MiddleCenter);
            // A middle label appears only for spans of 4 or more, so it cannot crowd the end
            // labels. For rounds 1..9, mid is 5, placed at half the width.
            if (xMax - xMin >= 4)
            {
                int mid = (xMin + xMax) / 2;
                float x = plot.xMin + plot.width * (mid - xMin) / (float)(xMax - xMin);
                AddTick(mid.ToString(), x - 14f, plot.yMax + 4f, 28f, TextAnchor.MiddleCenter);
            }
        }

        void AddTick(string text, float left, float top, float width, TextAnchor anchor)
        {
            var label = new Label(text);
            label.AddToClassList("ms-chart-tick");
            label.style.left = left;
            label.style.top = top;
            label.style.width = width;
            label.style.unityTextAlign = anchor;
            // Ignoring picking keeps the labels from catching pointer events meant for the chart
            // or the elements under it.
            label.pickingMode = PickingMode.Ignore;
            Add(label);
            ticks.Add(label);
        }

        /// <summary>
        /// For example, with IntegerAxis false, 1500 prints as "1.5k". With IntegerAxis true, 2500
        /// stays "2500" and 0.25 prints as "0.25".
        /// </summary>
        string FormatValue(float value)
        {
            // деления сетки бывают дробными (2000 / 4, 1 / 4) — подпись не округляется до целого
            if (!IntegerAxis && value >= 1000f)
                return (value / 1000f).ToString("0.##") + "k";
            return value.ToString("0.##");
        }
    }
}
