/*
 * A Unity component whose per-frame Update runs the pause logic and whose LateUpdate refreshes the
 * banner. Each call is wrapped so an exception is logged instead of escaping the frame callback.
 */
using UnityEngine;

namespace GTFOPause
{
    /// <summary>MonoBehaviour carrying the pause logic.</summary>
    internal class PauseController : MonoBehaviour
    {
        public PauseController(System.IntPtr ptr) : base(ptr)
        {
        }

        private void Update()
        {
            try
            {
                PauseLogic.Tick();
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void LateUpdate()
        {
            try
            {
                Notify.UpdateBanner();
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }
}
