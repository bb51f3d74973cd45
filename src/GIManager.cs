/*
 * Finds the GIManager component in a scene and tracks whether a renderer is currently visible to
 * any camera. The scene lookup walks the root objects, and the visibility flag is seeded once in
 * Start and then kept current by Unity's visibility callbacks.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RalvoNo
{
    public enum CompositeLightmapResolutions
    {
        _128,
        _256,
        _512,
        _1024
    }

    /// <summary>
    /// An order of int.MaxValue places this component's callbacks after those of every script with
    /// a smaller order value.
    /// </summary>
    [DefaultExecutionOrder(int.MaxValue)]
    [DisallowMultipleComponent]
    public sealed class GIManager : MonoBehaviour
    {
        public void SetResolution(CompositeLightmapResolutions resolution)
        {
            
        }
        
        public void MarkLightDirty(Light light)
        {
        }

        public static bool TryGetForScene(Scene scene, out GIManager manager)
        {
            foreach (var root in scene.GetRootGameObjects())
            {
                // The true argument also searches inactive objects; the first match in root order
                // is returned.
                manager = root.GetComponentInChildren<GIManager>(true);
                if (manager != null)
                {
                    return true;
                }
            }
            
            manager = null;
            return false;
        }
    }

    public class GIRendererListener : MonoBehaviour
    {
        [System.NonSerialized]
        public bool IsVisible;

        void OnBecameVisible()
        {
            IsVisible = true;
        }

        void OnBecameInvisible()
        {
            IsVisible = false;
        }

        void Start()
        {
            if (TryGetComponent<Renderer>(out var r))
            {
                IsVisible = r.isVisible;
            }
        }
    }
}
