/*
 * Performs volume and mute operations on a given controller and makes repeated quick up or down
 * presses use larger steps. VolumeUpAsync and VolumeDownAsync read the current level and pick a
 * step, either the caller's custom step or one from GetVolumeStep. They clamp the result to 0–100
 * and call SetVolumeAsync only when the level changes. SetVolumeAsync keeps IsSettingVolume true
 * during the write and for 500 ms after it. The press counter and its timestamp are instance state
 * shared by both directions, and ResetAcceleration clears them.
 */
using System;
using System.Threading.Tasks;

namespace ixteVia.Services
{
    /// <summary>
    /// Service for handling volume control operations with multi-click acceleration
    /// </summary>
    public class VolumeControlService
    {
        // Volume constants
        private const int VOLUME_CLICK_WINDOW_MS = 1000; // Window for multi-click acceleration
        /// <summary>
        /// Acceleration starts once three presses follow each other with less than 1000 ms between
        /// each one and the one before.
        /// </summary>
        private const int VOLUME_CLICK_THRESHOLD = 3; // Clicks needed for acceleration
        private const int DEFAULT_VOLUME_STEP = 1;
        private const int ACCELERATED_VOLUME_STEP = 5;

        /// <summary>
        /// MinValue makes the first press, or the first press after ResetAcceleration, always fall
        /// outside the window.
        /// </summary>
        private DateTime _lastVolumeChangeTime = DateTime.MinValue;
        private int _volumeClickCount = 0;
        /// <summary>
        /// Stays true from the start of a write until 500 ms after it ends, whether the write
        /// succeeded or failed.
        /// </summary>
        private bool _isSettingVolume = false;

        /// <summary>
        /// Get current volume level
        /// </summary>
        public async Task<VolumeStatus> GetVolumeAsync(DevialetController controller)
        {
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));

            try
            {
                // Volume and mute come from two separate requests, so they may reflect slightly
                // different moments.
                var volume = await controller.GetVolumeAsync();
                var status = await controller.GetStatusAsync();
                
                // IsMuted is true only for a MuteState of "muted" in any letter case; a null
                // status or a null state counts as unmuted.
                return new VolumeStatus
                {
                    Level = volume,
                    IsMuted = status?.MuteState?.ToLower() == "muted"
                };
            }
            catch (Exception ex)
            {
                LoggingService.Error("VolumeControl", "Failed to get volume", ex);
                // The exception is logged and rethrown, so callers still see the original
                // exception.
                throw;
            }
        }

        /// <summary>
        /// Set specific volume level
        /// </summary>
        public async Task SetVolumeAsync(DevialetController controller, int level)
        {
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));

            // Checked before the flag is set, so an out-of-range level throws without touching
            // IsSettingVolume; 0 and 100 are both allowed.
            if (level < 0 || level > 100)
                throw new ArgumentOutOfRangeException(nameof(level), "Volume must be between 0 and 100");

            try
            {
                _isSettingVolume = true;
                await controller.SetVolumeAsync(level);
                LoggingService.Info("VolumeControl", $"Volume set to {level}%");
            }
            catch (Exception ex)
            {
                LoggingService.Error("VolumeControl", $"Failed to set volume to {level}", ex);
                throw;
            }
            finally
            {
                // Small delay to prevent feedback loop
                await Task.Delay(500);
                // The flag clears only after the delay, and a failed write's exception reaches the
                // caller only after that delay as well.
                _isSettingVolume = false;
            }
        }

        /// <summary>
        /// Increase volume with multi-click acceleration
        /// </summary>
        public async Task<int> VolumeUpAsync(DevialetController controller, int? customStep = null)
        {
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));

            try
            {
                var currentVolume = await controller.GetVolumeAsync();
                // GetVolumeStep runs only when customStep is null, so a custom step neither uses
                // nor advances the press counter. The press is timed after the volume read
                // returns.
                var step = customStep ?? GetVolumeStep();
                // The result is clamped at 100: at 98 with step 5 it becomes 100. At 100 it stays
                // 100 and no write is sent, though the press still counts.
                var newVolume = Math.Min(100, currentVolume + step);
                
                if (newVolume != currentVolume)
                {
                    await SetVolumeAsync(controller, newVolume);
                }
                
                return newVolume;
            }
            catch (Exception ex)
            {
                LoggingService.Error("VolumeControl", "Failed to increase volume", ex);
                throw;
            }
        }

        /// <summary>
        /// Decrease volume with multi-click acceleration
        /// </summary>
        public async Task<int> VolumeDownAsync(DevialetController controller, int? customStep = null)
        {
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));

            try
            {
                var currentVolume = await controller.GetVolumeAsync();
                var step = customStep ?? GetVolumeStep();
                // The result is clamped at 0 the same way: at 3 with step 5 it becomes 0.
                var newVolume = Math.Max(0, currentVolume - step);
                
                if (newVolume != currentVolume)
                {
                    await SetVolumeAsync(controller, newVolume);
                }
                
                return newVolume;
            }
            catch (Exception ex)
            {
                LoggingService.Error("VolumeControl", "Failed to decrease volume", ex);
                throw;
            }
        }

        /// <summary>
        /// Toggle mute state
        /// </summary>
        public async Task<bool> ToggleMuteAsync(DevialetController controller)
        {
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));

            try
            {
                await controller.ToggleMuteAsync();
                
                // Get new mute state
                var status = await controller.GetStatusAsync();
                // The state returned is read back from the device after the toggle, using the same
                // case-insensitive "muted" check as GetVolumeAsync.
                var isMuted = status?.MuteState?.ToLower() == "muted";
                
                LoggingService.Info("VolumeControl", $"Mute toggled: {(isMuted ? "On" : "Off")}");
                return isMuted;
            }
            catch (Exception ex)
            {
                LoggingService.Error("VolumeControl", "Failed to toggle mute", ex);
                throw;
            }
        }

        /// <summary>
        /// Set mute state explicitly
        /// </summary>
        public async Task SetMuteAsync(DevialetController controller, bool mute)
        {
            if (controller == null)
                throw new ArgumentNullException(nameof(controller));

            try
            {
                // Unlike ToggleMuteAsync, no state is read back afterwards.
                if (mute)
                {
                    await controller.MuteAsync();
                }
                else
                {
                    await controller.UnmuteAsync();
                }
                
                LoggingService.Info("VolumeControl", $"Mute set to: {(mute ? "On" : "Off")}");
            }
            catch (Exception ex)
            {
                LoggingService.Error("VolumeControl", $"Failed to set mute to {mute}", ex);
                throw;
            }
        }

        /// <summary>
        /// Check if currently setting volume (to prevent feedback loops)
        /// </summary>
        public bool IsSettingVolume => _isSettingVolume;

        /// <summary>
        /// Calculate volume step based on button click pattern
        /// </summary>
        private int GetVolumeStep()
        {
            // Uses local wall-clock time; the gap is measured from the previous call of this
            // method, whichever direction made it.
            var now = DateTime.Now;
            
            // Check if clicks are within the acceleration window
            if ((now - _lastVolumeChangeTime).TotalMilliseconds < VOLUME_CLICK_WINDOW_MS)
            {
                // Example with a base step of 2: presses at 0, 400 and 800 ms count 1, 2 and 3 and
                // give steps 2, 2 and 5. A press 1200 ms after the last one starts again at count
                // 1 with step 2. Up and down presses add to the same count.
                _volumeClickCount++;
            }
            else
            {
                _volumeClickCount = 1; // Reset counter
            }
            
            _lastVolumeChangeTime = now;
            
            // Use configured step size as base, but accelerate with multiple clicks
            var baseStep = ConfigManager.Config.VolumeStepSize > 0 ? ConfigManager.Config.VolumeStepSize : DEFAULT_VOLUME_STEP;
            
            // Accelerate volume changes with consecutive clicks
            if (_volumeClickCount >= VOLUME_CLICK_THRESHOLD)
            {
                // A configured base step of 5 or more is never reduced; below 5, the accelerated
                // step is 5. A configured size of zero or less falls back to 1.
                return Math.Max(baseStep, ACCELERATED_VOLUME_STEP); // Use larger of base step or accelerated step
            }
            
            return baseStep;
        }

        /// <summary>
        /// Reset volume acceleration counter
        /// </summary>
        public void ResetAcceleration()
        {
            // A count of 0 plus a MinValue time means the next press starts a new run at count 1.
            _volumeClickCount = 0;
            _lastVolumeChangeTime = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Volume status information
    /// </summary>
    public class VolumeStatus
    {
        /// <summary>
        /// Current volume level (0-100)
        /// </summary>
        public int Level { get; set; }

        /// <summary>
        /// Whether audio is muted
        /// </summary>
        public bool IsMuted { get; set; }

        public override string ToString()
        {
            // For example, Level 35 gives "35% (Muted)" when muted and "35%" otherwise.
            return $"{Level}%{(IsMuted ? " (Muted)" : "")}";
        }
    }
}
