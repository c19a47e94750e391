// Stand-in for Jotunn's GUIManager (mod library, not served by any registry): Valheim's UI colours,
// fonts and sprites, and style helpers for uGUI controls. Nothing draws here, so the styles set plain
// colours and fonts, the fonts and sprites are plain named assets, and IsHeadless is true when the
// engine has no graphics device (a dedicated host).
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public sealed class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public static bool IsHeadless() => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige = new Color(0.867f, 0.843f, 0.753f, 1f);
        public Color ValheimYellow = new Color(1f, 0.82f, 0.21f, 1f);
        TMP_FontAsset norse, averia;
        public TMP_FontAsset TMP_Norse => norse ? norse : norse = new TMP_FontAsset { name = "Norse" };
        public TMP_FontAsset TMP_AveriaSansLibre => averia ? averia : averia = new TMP_FontAsset { name = "Valheim-AveriaSansLibre" };
        readonly System.Collections.Generic.Dictionary<string, Sprite> sprites = new();

        /// <summary>One plain named sprite per name, made again if the engine destroyed it.</summary>
        public Sprite GetSprite(string spriteName)
        {
            if (!sprites.TryGetValue(spriteName, out var sprite) || !sprite) sprites[spriteName] = sprite = new Sprite { name = spriteName };
            return sprite;
        }

        public void ApplyButtonStyle(Button button, int fontSize)
        {
            var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label) { label.font = TMP_AveriaSansLibre; label.fontSize = fontSize; label.color = ValheimOrange; }
            if (button.image) button.image.sprite = GetSprite("button");
        }

        public void ApplyScrollbarStyle(Scrollbar scrollbar)
        {
            var track = scrollbar.GetComponent<Image>();
            if (track) track.sprite = GetSprite("Scrollbar");
            if (scrollbar.handleRect && scrollbar.handleRect.GetComponent<Image>() is Image thumb && thumb) thumb.sprite = GetSprite("UISprite");
        }

        /// <summary>A sliced wood-panel image; draggable is not modelled (src passes false).</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            var panel = new GameObject("Woodpanel", typeof(RectTransform));
            var rect = (RectTransform)panel.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            var image = panel.AddComponent<Image>();
            image.sprite = GetSprite("woodpanel_trophys");
            image.type = Image.Type.Sliced;
            return panel;
        }
    }
}
