// Stand-in for UnityEngine.SceneManagement.LoadSceneMode: whether a loaded scene replaces the open ones or joins them.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }
}
