// Stands in for UnityEngine.SceneManagement, which a plug-in file opens with a using; it calls no
// member of it, so the scene manager here is empty.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
