// Stand-in for Unity's EventSystems: the UI base behaviour, the event system with its selection, and raycast results (Unity is not available here).
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        // The active event system, if there is one.
        public static EventSystem current => Object.FindObjectOfType<EventSystem>();

        public bool sendNavigationEvents { get; set; } = true;
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }
    }

    // What a UI raycast hit; the plug-in only keeps a list of them.
    public struct RaycastResult
    {
    }
}
