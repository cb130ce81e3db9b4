// Stand-in for UI Toolkit's documents and panels: UIDocument shows a VisualTreeAsset (built from a UXML file)
// in the panel of its PanelSettings; the player's console reads and clicks the shown trees.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        FocusController focusController { get; }
    }

    public class FocusController
    {
        public VisualElement focusedElement { get; internal set; }
    }

    internal sealed class BasePanel : IPanel
    {
        public FocusController focusController { get; } = new FocusController();
    }

    internal sealed class RootElement : VisualElement
    {
        public RootElement() { Panel = new BasePanel(); }
        public BasePanel Panel { get; }
    }

    public class PanelSettings : ScriptableObject
    {
        public int sortingOrder { get; set; }
    }

    public class UIDocument : MonoBehaviour
    {
        public VisualTreeAsset visualTreeAsset;
        public PanelSettings panelSettings;
        public float sortingOrder;
        private RootElement m_Root;

        // Every document shown now, in the order of their sorting (the console lists them).
        public static IEnumerable<UIDocument> Shown =>
            FindObjectsByType<UIDocument>(FindObjectsSortMode.InstanceID).Where(d => d.isActiveAndEnabled && d.m_Root != null)
                .OrderBy(d => d.panelSettings != null ? d.panelSettings.sortingOrder : 0).ThenBy(d => d.sortingOrder);

        public VisualElement rootVisualElement
        {
            get
            {
                if (m_Root == null) m_Root = new RootElement { name = gameObject.name + "-container" };
                return m_Root;
            }
        }

        // Unity rebuilds the tree each time the document is enabled.
        private void OnEnable()
        {
            m_Root = new RootElement { name = gameObject.name + "-container" };
            if (visualTreeAsset != null) visualTreeAsset.CloneTree(m_Root);
        }

        private void OnDisable()
        {
            m_Root?.Clear();
            m_Root = null;
        }
    }
}
