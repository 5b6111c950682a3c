using System;
using System.Runtime.InteropServices;
using DataAcquisition.Helpers;

namespace DataAcquisition.Services.PowerManagement
{
    /// <summary>
    /// Service pour gérer la veille de l'ordinateur pendant l'acquisition
    /// </summary>
    public class PowerManagementService : IPowerManagementService
    {
        [Flags]
        private enum EXECUTION_STATE : uint
        {
            ES_AWAYMODE_REQUIRED = 0x00000040,
            /// <summary>
            /// ES_CONTINUOUS makes the state persist until the next call on the same thread;
            /// without it the request would apply only once.
            /// </summary>
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001
        }

        /// <summary>
        /// SetThreadExecutionState returns the previous state, or zero on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint SetThreadExecutionState(EXECUTION_STATE esFlags);

        /// <summary>
        /// The flag is only set when the call succeeds, so a failed PreventSleep can be retried.
        /// </summary>
        private bool _isSleepPrevented = false;

        public bool IsSleepPrevented => _isSleepPrevented;

        /// <summary>
        /// Empêche l'ordinateur de se mettre en veille
        /// </summary>
        public void PreventSleep()
        {
            if (_isSleepPrevented)
            {
                DebugHelper.Log(DebugLevel.Info, "PowerManagementService", "⚠️ La veille est déjà désactivée");
                return;
            }

            // ES_CONTINUOUS : Continue indéfiniment
            // ES_DISPLAY_REQUIRED : Empêche l'écran de s'éteindre
            // ES_SYSTEM_REQUIRED : Empêche le système de se mettre en veille
            var result = SetThreadExecutionState(
                EXECUTION_STATE.ES_CONTINUOUS |
                EXECUTION_STATE.ES_DISPLAY_REQUIRED |
                EXECUTION_STATE.ES_SYSTEM_REQUIRED);

            if (result != 0)
            {
                _isSleepPrevented = true;
                DebugHelper.Log(DebugLevel.Info, "PowerManagementService", "✅ Veille désactivée - L'ordinateur restera actif pendant l'acquisition");
            }
        }

        /// <summary>
        /// Réactive la mise en veille de l'ordinateur
        /// </summary>
        public void AllowSleep()
        {
            if (!_isSleepPrevented)
            {
                DebugHelper.Log(DebugLevel.Info, "PowerManagementService", "⚠️ La veille n'était pas désactivée");
                return;
            }

            // ES_CONTINUOUS : Réinitialise l'état du thread
            var result = SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);

            if (result != 0)
            {
                _isSleepPrevented = false;
                DebugHelper.Log(DebugLevel.Info, "PowerManagementService", "✅ Veille réactivée - L'ordinateur peut se mettre en veille normalement");
            }
            else
            {
                DebugHelper.Log(DebugLevel.Info, "PowerManagementService", "❌ Échec de la réactivation de la veille");
            }
        }
    }
}
