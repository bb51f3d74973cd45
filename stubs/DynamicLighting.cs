// Plain stand-in for Alpaca IT's Dynamic Lighting package: only its manager, found or created on
// its own GameObject, and the flag that turns true once the manager's Start has run.
using UnityEngine;

namespace AlpacaIT.DynamicLighting
{
    public sealed class DynamicLightManager : MonoBehaviour
    {
        public static DynamicLightManager Instance => FindObjectOfType<DynamicLightManager>() ?? new GameObject("Dynamic Light Manager").AddComponent<DynamicLightManager>();

        public bool RanStartCorrection { get; private set; }

        private void Start()
        {
            RanStartCorrection = true;
        }
    }
}
