/*
 * Replaces the window's default taskbar thumbnail and hover preview with bitmaps captured from the
 * form's client area, through the Desktop Window Manager. EnableCustomThumbnail turns on the two
 * iconic-bitmap window attributes, hooks Resize and Paint, and starts a 100 ms timer. Each of
 * these only invalidates the iconic bitmaps, which makes DWM ask again through the two window
 * messages. The host form must pass its messages to ProcessWindowMessage, which answers each
 * request by capturing, scaling and handing over a fresh GDI bitmap. The last successful capture
 * is kept, so a minimized or zero-size window can still yield an image.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Timers;

namespace ixteVia.Services
{
    /// <summary>
    /// Manages custom taskbar thumbnail for the application window
    /// Uses DWM APIs to override the default taskbar preview
    /// </summary>
    public class TaskbarThumbnailManager : IDisposable
    {
        #region DWM Constants and Structures
        
        // DWM attribute constants
        private const int DWMWA_HAS_ICONIC_BITMAP = 10;
        private const int DWMWA_FORCE_ICONIC_REPRESENTATION = 7;
        
        // Window messages for custom thumbnails
        private const uint WM_DWMSENDICONICTHUMBNAIL = 0x0323;
        /// <summary>
        /// Both messages are answered in ProcessWindowMessage, and only while _isEnabled is true.
        /// </summary>
        private const uint WM_DWMSENDICONICLIVEPREVIEWBITMAP = 0x0326;
        
        // DWM thumbnail flags
        private const int DWM_SIT_DISPLAYFRAME = 0x00000001;
        
        #endregion
        
        #region Fields
        
        /// <summary>
        /// Every DWM call targets this window's handle; it is set once in the constructor and is
        /// never null.
        /// </summary>
        private Form _targetForm;
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread; it runs only between
        /// EnableCustomThumbnail and DisableCustomThumbnail.
        /// </summary>
        private System.Windows.Forms.Timer _updateTimer;
        /// <summary>
        /// Gates ProcessWindowMessage and all three refresh handlers.
        /// </summary>
        private bool _isEnabled = false;
        /// <summary>
        /// Private copy of the most recent successful capture. Callers always receive clones, so
        /// disposing what they get never disposes this copy. It is replaced on each capture and
        /// dropped by DisableCustomThumbnail.
        /// </summary>
        private Bitmap _cachedBitmap;
        private IntPtr _lastBitmapHandle = IntPtr.Zero;
        
        #endregion
        
        #region DWM API Imports
        
        /// <summary>
        /// These imports return HRESULTs; only the two calls in EnableCustomThumbnail read them,
        /// and only to log them.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
        
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetIconicThumbnail(IntPtr hwnd, IntPtr hbmp, int dwSITFlags);
        
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetIconicLivePreviewBitmap(IntPtr hwnd, IntPtr hbmp, IntPtr pptClient, int dwSITFlags);
        
        [DllImport("dwmapi.dll")]
        private static extern int DwmInvalidateIconicBitmaps(IntPtr hwnd);
        
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
        
        #endregion
        
        #region Constructor
        
        /// <summary>
        /// Initialize the taskbar thumbnail manager
        /// </summary>
        /// <param name="targetForm">The form to manage thumbnail for</param>
        public TaskbarThumbnailManager(Form targetForm)
        {
            // A null form throws here, so no later use of _targetForm needs a null check.
            _targetForm = targetForm ?? throw new ArgumentNullException(nameof(targetForm));
            // The timer is created stopped; EnableCustomThumbnail starts it.
            _updateTimer = new System.Windows.Forms.Timer
            {
                Interval = 100 // Update every 100ms when needed
            };
            _updateTimer.Tick += UpdateTimer_Tick;
        }
        
        #endregion
        
        #region Public Methods
        
        /// <summary>
        /// Enable custom taskbar thumbnail
        /// </summary>
        public void EnableCustomThumbnail()
        {
            try
            {
                // Set DWM attributes for custom thumbnail
                int iconicBitmap = 1;
                int forceIconic = 1;
                
                // Reading Handle creates the window handle if it does not exist yet. Both
                // attributes must be on for DWM to send the thumbnail and live preview requests
                // instead of drawing its own preview. The results are only logged, so a failing
                // HRESULT does not stop enabling.
                int hasIconicResult = DwmSetWindowAttribute(_targetForm.Handle, DWMWA_HAS_ICONIC_BITMAP, ref iconicBitmap, sizeof(int));
                int forceIconicResult = DwmSetWindowAttribute(_targetForm.Handle, DWMWA_FORCE_ICONIC_REPRESENTATION, ref forceIconic, sizeof(int));
                
                LoggingService.Debug("TASKBAR", $"DWM attributes set: HAS_ICONIC_BITMAP={hasIconicResult}, FORCE_ICONIC={forceIconicResult}");
                
                // Subscribe to window events
                _targetForm.Resize += OnFormResize;
                _targetForm.Paint += OnFormPaint;
                
                // Start update timer
                _updateTimer.Start();
                
                // Set before the first invalidation, so requests triggered by it are answered
                // rather than passed to default handling.
                _isEnabled = true;
                
                // Initial update
                UpdateThumbnail();
                
                // Force taskbar refresh
                DwmInvalidateIconicBitmaps(_targetForm.Handle);
                
                LoggingService.Info("TASKBAR", "Custom taskbar thumbnail enabled successfully");
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so the caller gets no signal that
                // enabling failed.
                LoggingService.Error("TASKBAR", "Failed to enable custom taskbar thumbnail", ex);
            }
        }
        
        /// <summary>
        /// Disable custom taskbar thumbnail
        /// </summary>
        public void DisableCustomThumbnail()
        {
            try
            {
                // The timer stops first, so no tick invalidates bitmaps while the attributes are
                // being cleared.
                _updateTimer.Stop();
                
                // Remove DWM attributes
                int iconicBitmap = 0;
                int forceIconic = 0;
                
                DwmSetWindowAttribute(_targetForm.Handle, DWMWA_HAS_ICONIC_BITMAP, ref iconicBitmap, sizeof(int));
                DwmSetWindowAttribute(_targetForm.Handle, DWMWA_FORCE_ICONIC_REPRESENTATION, ref forceIconic, sizeof(int));
                
                // Unsubscribe from events
                _targetForm.Resize -= OnFormResize;
                _targetForm.Paint -= OnFormPaint;
                
                // Once this is cleared, ProcessWindowMessage returns false for later DWM requests
                // and the form's default handling takes them.
                _isEnabled = false;
                
                // Clean up cached bitmap
                _cachedBitmap?.Dispose();
                _cachedBitmap = null;
                
                // Clean up last bitmap handle
                if (_lastBitmapHandle != IntPtr.Zero)
                {
                    DeleteObject(_lastBitmapHandle);
                    _lastBitmapHandle = IntPtr.Zero;
                }
                
                LoggingService.Info("TASKBAR", "Custom taskbar thumbnail disabled");
            }
            catch (Exception ex)
            {
                LoggingService.Error("TASKBAR", "Failed to disable custom taskbar thumbnail", ex);
            }
        }
        
        /// <summary>
        /// Process window messages for thumbnail requests
        /// Call this from the form's WndProc
        /// </summary>
        public bool ProcessWindowMessage(ref Message m)
        {
            // A true result means the message was consumed here; while disabled, every message
            // returns false.
            if (!_isEnabled)
                return false;
                
            switch ((uint)m.Msg)
            {
                case WM_DWMSENDICONICTHUMBNAIL:
                    SendThumbnail(m);
                    return true;
                    
                case WM_DWMSENDICONICLIVEPREVIEWBITMAP:
                    SendLivePreview(m);
                    return true;
                    
                default:
                    return false;
            }
        }
        
        #endregion
        
        #region Private Methods
        
        /// <summary>
        /// Send thumbnail bitmap to taskbar
        /// </summary>
        private void SendThumbnail(Message m)
        {
            // DWM packs the requested maximum size into lParam, with the width in the high 16 bits
            // and the height in the low 16 bits; for example, 0x00C80096 gives width 200 and
            // height 150.
            try
            {
                // Get requested thumbnail size
                int width = (int)m.LParam >> 16;
                int height = (int)m.LParam & 0xFFFF;
                
                // Create thumbnail bitmap
                using (var thumbnail = CreateThumbnailBitmap(width, height))
                {
                    // A null result means capture or scaling failed, and then no thumbnail is set
                    // for this request.
                    if (thumbnail != null)
                    {
                        // GetHbitmap makes a separate GDI bitmap that the using block does not
                        // own, so DeleteObject frees it right after DWM receives it. Each request
                        // therefore allocates and releases its own handle.
                        var hBitmap = thumbnail.GetHbitmap();
                        DwmSetIconicThumbnail(_targetForm.Handle, hBitmap, DWM_SIT_DISPLAYFRAME);
                        DeleteObject(hBitmap);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level only; the next invalidation makes DWM ask
                // again.
                LoggingService.Debug("TASKBAR", $"Failed to send thumbnail: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Send live preview bitmap to taskbar
        /// </summary>
        private void SendLivePreview(Message m)
        {
            try
            {
                // Capture current form state
                using (var livePreview = CaptureFormBitmap())
                {
                    if (livePreview != null)
                    {
                        var hBitmap = livePreview.GetHbitmap();
                        // No client offset is passed; the bitmap holds only the client area.
                        DwmSetIconicLivePreviewBitmap(_targetForm.Handle, hBitmap, IntPtr.Zero, DWM_SIT_DISPLAYFRAME);
                        DeleteObject(hBitmap);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.Debug("TASKBAR", $"Failed to send live preview: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Create thumbnail bitmap with requested size
        /// </summary>
        private Bitmap CreateThumbnailBitmap(int width, int height)
        {
            try
            {
                // Capture current form as bitmap
                using (var formBitmap = CaptureFormBitmap())
                {
                    // A null capture, which happens when the form is minimized or empty and
                    // nothing is cached, means no thumbnail is built.
                    if (formBitmap == null)
                        return null;
                    
                    // Create thumbnail with requested size
                    var thumbnail = new Bitmap(width, height);
                    
                    using (var g = Graphics.FromImage(thumbnail))
                    {
                        // Bicubic filtering is used because the client area is usually shrunk a
                        // lot to fit taskbar size.
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        // The capture is stretched to exactly width by height, so the form's
                        // aspect ratio is not kept.
                        g.DrawImage(formBitmap, 0, 0, width, height);
                    }
                    
                    return thumbnail;
                }
            }
            catch
            {
                // A zero width or height makes the Bitmap constructor throw; that ends up here as
                // null.
                return null;
            }
        }
        
        /// <summary>
        /// Capture current form content as bitmap
        /// </summary>
        private Bitmap CaptureFormBitmap()
        {
            // Returns a bitmap that the caller owns and must dispose. When the window is
            // minimized, the client area is empty or capture fails, it returns a clone of the
            // cache instead, or null if nothing was ever captured.
            try
            {
                // Check if form is minimized - if so, return cached or null
                if (_targetForm.WindowState == FormWindowState.Minimized)
                {
                    // Return cached bitmap if available, otherwise null
                    return _cachedBitmap?.Clone() as Bitmap;
                }
                
                // Create bitmap of current form
                var bounds = _targetForm.ClientRectangle;
                
                // Additional safety check - ensure we have valid bounds
                if (bounds.Width <= 0 || bounds.Height <= 0)
                {
                    // A zero-size client area would make new Bitmap throw, so the cache is used
                    // instead.
                    return _cachedBitmap?.Clone() as Bitmap;
                }
                
                var bitmap = new Bitmap(bounds.Width, bounds.Height);
                
                try
                {
                    // A form draws its whole window, frame included, so it is drawn at window
                    // size and the client area is copied out from its offset in the window.
                    using (var window = new Bitmap(_targetForm.Width, _targetForm.Height))
                    using (var g = Graphics.FromImage(bitmap))
                    {
                        _targetForm.DrawToBitmap(window, new Rectangle(System.Drawing.Point.Empty, _targetForm.Size));
                        var offset = _targetForm.PointToScreen(System.Drawing.Point.Empty);
                        g.DrawImage(window, bounds, new Rectangle(offset.X - _targetForm.Left, offset.Y - _targetForm.Top, bounds.Width, bounds.Height), GraphicsUnit.Pixel);
                    }
                }
                catch
                {
                    // If DrawToBitmap fails, try manual rendering
                    using (var g = Graphics.FromImage(bitmap))
                    {
                        // This path reads screen pixels at the client origin, so any window lying
                        // over the form appears in the capture.
                        var screenPoint = _targetForm.PointToScreen(System.Drawing.Point.Empty);
                        g.CopyFromScreen(screenPoint, System.Drawing.Point.Empty, bounds.Size);
                    }
                }
                
                // Cache this bitmap for future use
                _cachedBitmap?.Dispose();
                // The cache gets its own clone and the original goes to the caller, so each can be
                // disposed separately.
                _cachedBitmap = bitmap.Clone() as Bitmap;
                
                return bitmap;
            }
            catch (Exception ex)
            {
                LoggingService.Debug("TASKBAR", $"Failed to capture form bitmap: {ex.Message}");
                
                // Return cached bitmap as fallback
                return _cachedBitmap?.Clone() as Bitmap;
            }
        }
        
        #endregion
        
        #region Event Handlers
        
        /// <summary>
        /// Forces a refresh every 100 ms while enabled, which catches child-control redraws that
        /// raise neither Resize nor Paint on the form.
        /// </summary>
        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            if (_isEnabled)
            {
                UpdateThumbnail();
            }
        }
        
        /// <summary>
        /// Only invalidates; the images themselves are built later, when DWM sends the two handled
        /// requests.
        /// </summary>
        private void UpdateThumbnail()
        {
            try
            {
                // Invalidate thumbnail bitmaps to force refresh
                DwmInvalidateIconicBitmaps(_targetForm.Handle);
            }
            catch
            {
                // Ignore errors during update
            }
        }
        
        private void OnFormResize(object sender, EventArgs e)
        {
            if (_isEnabled)
            {
                UpdateThumbnail();
            }
        }
        
        /// <summary>
        /// Runs on every paint of the form itself, so its redraws reach the taskbar without waiting
        /// for the timer.
        /// </summary>
        private void OnFormPaint(object sender, PaintEventArgs e)
        {
            if (_isEnabled)
            {
                UpdateThumbnail();
            }
        }
        
        #endregion
        
        #region IDisposable Implementation
        
        /// <summary>
        /// DisableCustomThumbnail runs first, so attributes and handlers are removed before the
        /// timer goes away. It swallows its own errors, so the timer is still disposed.
        /// </summary>
        public void Dispose()
        {
            DisableCustomThumbnail();
            _updateTimer?.Dispose();
        }
        
        #endregion
    }
}
