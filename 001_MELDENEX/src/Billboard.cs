/*
 * Every late frame, points this object's forward axis along the camera-to-object direction,
 * skipping frames without a main camera.
 */
namespace MELDENEX
{
    using UnityEngine;

    public class Billboard : MonoBehaviour
    {
        void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;
            transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
        }
    }
}
