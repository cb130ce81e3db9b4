using Assets.Scripts.MatchRecord;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.UnitCommands
{
    /// <summary>
    /// Guard command: marks the unit with the "Guarding" tag. It has no target and no cells, and
    /// shows a white icon above the unit tinted with the owner's color.
    /// </summary>
    class Guard : UnitCommand
    {
        // визуализация охраны: иконка команды над юнитом, масштабируемая, белая (без черного фона)
        [Tooltip("Высота иконки над юнитом (в мировых единицах)")]
        public float iconHeight = 30f;
        [Tooltip("Масштаб иконки (в мировых единицах)")]
        public float iconScale = 30f;
        [Tooltip("Прозрачность иконки: сам цвет берётся от игрока-владельца (PlanColor), из этого поля используется только альфа")]
        public Color iconColor = new Color(0.2f, 0.6f, 1f, 0.85f);

        private GameObject iconObject;   // нарисованная иконка над юнитом
        private Sprite _whiteSprite;     // белый спрайт из той же иконки (без черного фона)

        // юнит сразу встаёт в охрану, без команды игрока
        public bool ByDefaultEnabled;

        public void Awake()
        {
            base.Awake();
            needTarget = false;                // не требует цели при отдаче команды
            // A default-enabled unit is tagged on Awake without any order. ForceStopExecute then
            // keeps the tag, but starting a Move still clears it.
            if (ByDefaultEnabled) {
                SetGuarding();
                }
        }

        // выставляет юниту признак охраны
        private void SetGuarding()
        {
            // The Contains check keeps a single entry, so the one Remove in ForceStopExecute is
            // enough to clear it.
            if (!unitData.unitTags.Contains("Guarding")) unitData.unitTags.Add("Guarding");
        }

        // возвращает спрайт иконки команды, перекрашенный в белый, с сохранённой альфой (ленивое создание)
        private Sprite GetWhiteSprite()
        {
            // Built once and cached, so repeated Visualise calls reuse the same texture.
            if (_whiteSprite != null) return _whiteSprite;
            if (icon1 == null) return null;

            // Reads only the sprite's rect, so a sprite packed into a larger texture works. The
            // source texture must be readable, otherwise Unity's GetPixels throws.
            Color[] pixels = icon1.texture.GetPixels((int)icon1.rect.x, (int)icon1.rect.y,
                                                     (int)icon1.rect.width, (int)icon1.rect.height);
            for (int i = 0; i < pixels.Length; i++)
            {
                // цвет становится белым, а альфа остаётся как была
                pixels[i] = new Color(1f, 1f, 1f, pixels[i].a);
            }
            // The size comes from the rect cast to int, so fractional rect sizes are truncated. No
            // mipmaps are generated.
            Texture2D tex = new Texture2D((int)icon1.rect.width, (int)icon1.rect.height, TextureFormat.RGBA32, false);
            tex.SetPixels(pixels);
            // Without Apply the SetPixels result never reaches the GPU and the icon would render
            // stale data.
            tex.Apply();
            // The pivot is centred and pixelsPerUnit is kept, so the white sprite has the same
            // world size as icon1.
            _whiteSprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                                         new Vector2(0.5f, 0.5f), icon1.pixelsPerUnit);
            return _whiteSprite;
        }

        public override void Visualise()
        {
            // Clears any previous icon and its material first, so calling Visualise again never
            // stacks icons.
            VisualisationHide();
            Sprite whiteIcon = GetWhiteSprite();
            if (whiteIcon == null) return;

            // иконка дочерняя юниту; масштаб родителя гасим делением
            iconObject = new GameObject("GuardIcon");
            iconObject.transform.SetParent(unitData.transform, false);
            Vector3 parentScale = unitData.transform.lossyScale;
            // Divides out the parent's world scale so the icon ends up iconScale in world size.
            // For example, parent scale 2 gives local 15 and world 30. The 0.0001 floor avoids
            // division by zero.
            iconObject.transform.localScale = new Vector3(
                iconScale / Mathf.Max(parentScale.x, 0.0001f),
                iconScale / Mathf.Max(parentScale.y, 0.0001f),
                iconScale / Mathf.Max(parentScale.z, 0.0001f));
            // Set in world space after parenting, so the height is iconHeight world units
            // regardless of the unit's scale. From then on the icon follows the unit as a child.
            iconObject.transform.position = unitData.transform.position + Vector3.up * iconHeight;

            // белый спрайт + материал обычного спрайта, цвет — от игрока
            SpriteRenderer sr = iconObject.AddComponent<SpriteRenderer>();
            sr.sprite = whiteIcon;
            Material mat = new Material(Shader.Find("Sprites/Default"));
            // Only the alpha of iconColor is used; its RGB is ignored.
            mat.color = PlanColor(iconColor.a);                // цвет игрока, альфа — из поля iconColor
            sr.material = mat; 
        }

        public override void VisualisationHide()
        {
            if (iconObject == null) return;
            // A material made with new Material is not freed with its GameObject, so it is
            // destroyed explicitly.
            Destroy(iconObject.GetComponent<SpriteRenderer>().sharedMaterial);   // материал создан в Visualise
            Destroy(iconObject);
            iconObject = null;
        }

        // каждый кадр разворачиваем иконку к камере
        void LateUpdate()
        {
            if (iconObject == null || Camera.main == null) return;   // нет иконки или камеры в сцене
            // Copying the camera rotation keeps the sprite parallel to the view plane.
            iconObject.transform.rotation = Camera.main.transform.rotation;
        }

        // у охраны нет целевых клеток
        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {
            return new List<HexCellRuntime>();
        }

        // проверяет возможность выполнения команды
        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            if (!canExecute.Value) return null;
            CommandItem item = new CommandItem();
            item.CommandType = this;
            item.HaveTarget = false;
            item.Cost = FixCost;
            return item;
        }

        // выполняет команду: юнит встаёт в охрану
        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            Debug.Log("Guard command executed for unit " + unitData.unitName);
            SetGuarding();
            yield break;
        }

        // снимает охрану, если она не включена по умолчанию
        public override void ForceStopExecute()
        {
            // A unit guarding by default keeps the tag even when stopped.
            if (!ByDefaultEnabled && unitData.unitTags.Contains("Guarding")) unitData.unitTags.Remove("Guarding");
        }

        public override Dictionary<string, string> GetCommandDetails()
        {
            Dictionary<string, string> details = base.GetCommandDetails();
            // Removing a key that is absent is a no-op.
            details.Remove("Max distance");   // дальность для охраны не нужна
            return details;
        }
    }

}
