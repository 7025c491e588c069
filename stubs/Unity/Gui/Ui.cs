// Stand-in for UnityEngine.UI (Graphic, Image, Text): components that keep their values, nothing is drawn.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public float fillAmount = 1f;
    }

    public class Text : Graphic
    {
        public string text = "";
        public int fontSize = 14;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10, resizeTextMaxSize = 40;
    }
}
