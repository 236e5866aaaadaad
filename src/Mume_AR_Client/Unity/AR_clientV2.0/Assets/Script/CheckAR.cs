/*
 * Start decides whether face tracking can run. It requires the active XR loader's name to contain
 * "AR" and at least one face subsystem descriptor. A null in the loader chain marks it unsupported
 * and hides the toggle. The face toggle becomes interactable only when supported, and AR is
 * started or stopped from that state and the saved "mascotgirl_enableAR" preference.
 * ChangeActiveARGameObjects initialises or deinitialises the XR loader, starts or stops gaze, and
 * saves the choice.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using UnityEngine.XR.Management;

namespace MascotGirlClient
{
    public class CheckAR : MonoBehaviour
    {
        public enum SupportedState
        {
            NotReady = 0,
            Supported,
            Unsupported
        }

        public Toggle FaceToggle;
        public GazeFace GazeFaceComponent;
        /// <summary>
        /// Stays NotReady until Start runs, so CheckSupported returns NotReady if called before
        /// then.
        /// </summary>
        SupportedState supportedState_ = SupportedState.NotReady;

        void Start()
        {
            try
            {
                if (XRGeneralSettings.Instance.Manager.activeLoader.name.Contains("AR"))
                {
                    List<XRFaceSubsystemDescriptor> faceSubsystemDescriptors = new List<XRFaceSubsystemDescriptor>();
                    SubsystemManager.GetSubsystemDescriptors(faceSubsystemDescriptors);

                    if (faceSubsystemDescriptors.Count > 0)
                    {
                        supportedState_ = SupportedState.Supported;
                    }
                    else
                    {
                        supportedState_ = SupportedState.Unsupported;
                    }
                }
                else
                {
                    supportedState_ = SupportedState.Unsupported;
                }
            }
            catch (System.NullReferenceException)
            {
                supportedState_ = SupportedState.Unsupported;
                FaceToggle.gameObject.SetActive(false);
            }
            FaceToggle.interactable = supportedState_ == SupportedState.Supported;

            if (supportedState_ == SupportedState.Unsupported ||
                PlayerPrefs.GetInt("mascotgirl_enableAR", 1) == 0)
            {
                // This also writes 0 to the preference, so an unsupported device saves AR as off.
                ChangeActiveARGameObjects(false);
                FaceToggle.isOn = false;
            }
            else
            {
                ChangeActiveARGameObjects(true);
            }
        }

        public SupportedState CheckSupported() {
            return supportedState_;
        }

        public void ChangeActiveARGameObjects(bool isActive)
        {
            if (isActive)
            {
                // The loader is initialised before gaze starts; on disable the order reverses, so
                // gaze stops before the loader is torn down.
                LoaderUtility.Initialize();
                if (GazeFaceComponent != null)
                {
                    GazeFaceComponent.StartMain();
                }
            }
            else
            {
                if (GazeFaceComponent != null)
                {
                    GazeFaceComponent.StopMain();
                }
                LoaderUtility.Deinitialize();
            }

            PlayerPrefs.SetInt("mascotgirl_enableAR", isActive ? 1 : 0);
            PlayerPrefs.Save();
        }
    }
}
