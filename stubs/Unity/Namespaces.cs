// Stand-in for Unity's EventSystems and SceneManagement namespaces: src only imports them, so one empty type each lets the using resolve.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
