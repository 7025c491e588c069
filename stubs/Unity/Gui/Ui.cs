// Stand-in for UnityEngine.UI (Graphic, Image, Text): components that keep their values, nothing is drawn.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        // The GameObject's RectTransform, added when it has a plain Transform.
        public RectTransform rectTransform
        {
            get
            {
                var rect = GetComponent<RectTransform>();
                return rect != null ? rect : gameObject.AddComponent<RectTransform>();
            }
        }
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
