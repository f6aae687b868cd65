// Stand-in for the game engine: the UI and event-system types the plug-in names.
namespace UnityEngine.EventSystems
{
    /// <summary>A scene's UI raycaster; the editor guard switches these off while the studio is open.</summary>
    public abstract class BaseRaycaster : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    /// <summary>The UI namespace is imported by the plug-in; it names no type from it.</summary>
    public class GraphicRaycaster : EventSystems.BaseRaycaster { }
}
