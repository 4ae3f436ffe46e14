/*
 * Activates either the normal camera or the Rift camera, following the local UseOculus option, at
 * start and whenever UpdateCameras is called again. It also keeps the application running in the
 * background.
 */
using UnityEngine;
using BombermanRift.Util;

namespace BombermanRift.Menu
{
    //this will control which camera is active
    public class MenuController : MonoBehaviour
    { 
        public GameObject NormalCamera;
        public GameObject RiftCamera;

        void Start()
        {
            Application.runInBackground = true;
            UpdateCameras();
        }

        public void UpdateCameras()
        {
            bool useRift = Options.Local.UseOculus;
            NormalCamera.SetActive(!useRift);
            RiftCamera.SetActive(useRift);
        }
    }

}
