// Stand-in for UnityEngine.UI and UnityEngine.Events: graphics with a colour on a RectTransform,
// images and buttons.
using System;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour()
        {
        }

        public UIBehaviour(IntPtr pointer)
            : base(pointer)
        {
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        protected Graphic()
        {
        }

        protected Graphic(IntPtr pointer)
            : base(pointer)
        {
        }

        /// <summary>
        /// Setting color here only stores the value. Unity's Graphic also marks its vertices dirty,
        /// so the change gets redrawn.
        /// </summary>
        public virtual Color color { get; set; } = Color.white;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
        protected MaskableGraphic()
        {
        }

        protected MaskableGraphic(IntPtr pointer)
            : base(pointer)
        {
        }
    }

    public class Image : MaskableGraphic
    {
        public Image()
        {
        }

        public Image(IntPtr pointer)
            : base(pointer)
        {
        }

        /// <summary>
        /// The setter only stores the reference. Unity's Image also marks the graphic for a rebuild
        /// when the sprite changes.
        /// </summary>
        public Sprite sprite { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public Selectable()
        {
        }

        public Selectable(IntPtr pointer)
            : base(pointer)
        {
        }
    }

    /// <summary>
    /// This Button has no onClick event, unlike Unity's, so no click can be subscribed to or raised
    /// through it.
    /// </summary>
    public class Button : Selectable
    {
        public Button()
        {
        }

        public Button(IntPtr pointer)
            : base(pointer)
        {
        }
    }
}
