// Stand-in for the Cinemachine camera package, not Cinemachine itself: the brain on the main
// camera and the live virtual camera with its Follow and LookAt targets, which the plug-in reads
// by reflection.
using System.Linq;
using UnityEngine;

namespace Cinemachine
{
    public interface ICinemachineCamera
    {
        Transform Follow { get; }
        Transform LookAt { get; }
    }

    public sealed class CinemachineBrain : MonoBehaviour
    {
        /// <summary>The first enabled virtual camera in the scene.</summary>
        public ICinemachineCamera ActiveVirtualCamera => FindObjectsOfType<CinemachineVirtualCamera>().FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public sealed class CinemachineVirtualCamera : MonoBehaviour, ICinemachineCamera
    {
        public Transform Follow { get; set; }
        public Transform LookAt { get; set; }
    }
}
