// Stand-in for Unity's SceneManagement (Unity is not available here). The plug-in only names the
// namespace in a using directive; there is one scene here and it never changes.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }
}
