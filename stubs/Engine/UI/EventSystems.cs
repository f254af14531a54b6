// Stand-in for the engine's UnityEngine.EventSystems: EventSystem (selection only, no input or raycasts),
// UIBehaviour, pointer event data and the handler interfaces.
namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public partial class EventSystem : UIBehaviour
    {
        static EventSystem _current;
        /// <summary>The active event system; one is made on first use when the scene has none.</summary>
        public static EventSystem current
        {
            get
            {
                // Unity returns null when no event system is enabled; this stub makes a persistent
                // one instead.
                if (!_current)
                {
                    var go = new GameObject("EventSystem");
                    DontDestroyOnLoad(go);
                    _current = go.AddComponent<EventSystem>();
                }
                return _current;
            }
        }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only stores the object; Unity also sends deselect and select events.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        /// <summary>
        /// Always false here; Unity raycasts at the pointer position.
        /// </summary>
        public bool IsPointerOverGameObject() => false;
        protected override void OnEnable() { if (!_current) _current = this; }
        protected override void OnDisable() { if (_current == this) _current = null; }
    }

    public partial class BaseEventData { }

    public partial class PointerEventData : BaseEventData
    {
        public Vector2 position { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
}
