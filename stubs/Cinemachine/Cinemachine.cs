// Stand-in for the Cinemachine camera package, not the package itself: the virtual camera also does
// the camera brain's part and puts Camera.main at its Follow target's pose every LateUpdate.
using UnityEngine;

namespace Cinemachine
{
    public struct LensSettings
    {
        public float FieldOfView;
    }

    public struct AxisState
    {
        public float Value;
        public string m_InputAxisName;
        public float m_MaxSpeed;

        public void Update(float deltaTime) => Value += Input.GetAxis(m_InputAxisName) * m_MaxSpeed * deltaTime;
    }

    public class CinemachineVirtualCamera : MonoBehaviour
    {
        public Transform Follow;
        public LensSettings m_Lens;

        void LateUpdate()
        {
            if (!Follow) return;
            Camera.main.transform.position = Follow.position;
            Camera.main.transform.rotation = Follow.rotation;
        }
    }
}
