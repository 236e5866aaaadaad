/*
 * Records the most recently started Face as the shared instance that BackGroundQuad follows.
 */
using UnityEngine;

namespace MascotGirlClient
{
    public class Face : MonoBehaviour
    {
        public static Face Instance { get; private set; }

        private void Start()
        {
            Instance = this;
        }
    }
}
