/*
 * Shows a button's icon with its H or V badge. The view remembers the plain sprite it badged, so a
 * button that is rebound to another icon, or to a piece without orientation, gets its plain icon
 * back, and the badged copy it made before is destroyed together with its texture.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ItemStandMenu
{
    internal sealed class OrientationBadgeView : MonoBehaviour
    {
        private Image icon;
        private Sprite plain;
        private Sprite badged;
        private string orientation;

        internal void Initialize(RectTransform iconRect)
        {
            icon = iconRect ? iconRect.GetComponent<Image>() : null;
        }

        /// <summary>
        /// "H" or "V" shows the current sprite with that badge; null puts the plain sprite back.
        /// When no badge can be drawn, the icon stays as it is.
        /// </summary>
        internal void SetOrientation(string value)
        {
            if (!icon) return;
            Sprite current = icon.sprite;
            // The image still shows the badge made for the same sprite and letter.
            if (badged && current == badged && value == orientation) return;
            // Any other sprite was set since the badge was made, so it is the new plain one.
            if (!badged || current != badged) plain = current;
            if (value == null)
            {
                icon.sprite = plain;
                Release();
                return;
            }
            Sprite next = OrientationIcon.Create(plain, value == "H");
            if (!next) return;
            Release();
            badged = next;
            orientation = value;
            icon.sprite = next;
        }

        private void Release()
        {
            if (badged)
            {
                if (badged.texture) Destroy(badged.texture);
                Destroy(badged);
            }
            badged = null;
            orientation = null;
        }

        private void OnDestroy()
        {
            Release();
        }
    }
}
