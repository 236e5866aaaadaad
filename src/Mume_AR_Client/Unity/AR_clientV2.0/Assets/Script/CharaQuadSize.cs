/*
 * Each frame, scales the object to 2·distance·tan(fov/2), the camera's view height at its current
 * distance.
 */
using UnityEngine;

namespace MascotGirlClient
{
    public class CharaQuadSize : MonoBehaviour
    {
        public Camera ARCamera;

        private void Update()
        {
            float variableSizeIn1m = (Mathf.Tan(ARCamera.fieldOfView * Mathf.Deg2Rad * 0.5f) *
                (transform.position - ARCamera.transform.position).magnitude * 2f);
            transform.localScale = variableSizeIn1m * Vector3.one;
        }
    }
}
