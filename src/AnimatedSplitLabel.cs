/*
 * Draws a one-line tagline inside a Windows Forms control and animates it with a state machine
 * driven by four timers. A 30 ms frame timer advances the active state using the time stored when
 * that state began, and requests repaints. OnPaint then picks a painter for the same state. A
 * scheduling timer starts a random wave or chirp only from Idle, and each attract returns to Idle
 * and schedules the next one. Hovering starts a one-shot dwell timer that begins the pop, and
 * leaving moves the pop into a linger hold. A second one-shot timer then plays the reverse, which
 * ends in Idle and resumes attracts.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ixteVia.Models;

/// <summary>
/// AnimatedSplitLabel: a self-contained Windows Forms user control that renders a tagline
/// built from a left and a right text, with:
/// 1) Gentle random attract animations:
///    - Sequential highlight wave: a bold window moves across the chars in order and back.
///    - Chirp pulse: the whole line toggles between bold and normal a few times.
/// 2) Mouse pop animation: after a hover delay, the words slide apart horizontally and the
///    center text fades in, grows and shrinks back; after the mouse leaves it lingers, then relaxes.
///
/// All drawing is done in OnPaint using Graphics and rendered text; no external assets required.
/// </summary>

public sealed class AnimatedSplitLabel : Control
{
    // Animation state machine
    private enum AnimState
    {
        Idle,           // No active animation
        AttractWave,    // Sequential highlight wave across chars, then return to idle
        AttractChirp,   // Chirp bold pulse, then return to idle
        /// <summary>
        /// PopForward becomes Popped when its progress reaches 1, leaving from either goes to
        /// Linger, Linger's timer starts PopReverse, and PopReverse ends in Idle.
        /// </summary>
        PopForward,     // Mouse pop animation in progress
        Popped,         // Pop fully expanded
        Linger,         // Mouse left, waiting before relaxing
        PopReverse      // Relaxing back to center
    }

    // Visual constants
    private const float FontSizeNormal = 11f;
    private const float FontSizeWaveBold = 12f;                 // wave/chirp uses bold mild size
    private const float FontSizeChirpBold = 12f;                // chirp bold size during pulses
    private const float FontSizeCenterBase = 12f;               // center base size during pop
    private const float FontSizeCenterPeak = 18f;               // center peak size (mid-morph)

    /// <summary>
    /// Ticks every 30 ms for the control's whole life, but in Idle the tick neither advances
    /// anything nor repaints.
    /// </summary>
    private readonly Timer _frameTimer;                  // frame loop
    private readonly Timer _attractScheduleTimer;        // schedules random attract selection
    /// <summary>
    /// Created for each hover and disposed either by its own first tick or by CancelShyness, so it
    /// is null whenever no dwell is pending.
    /// </summary>
    private Timer _shynessTimer;                         // hover dwell before pop
    private Timer _lingerTimer;                          // linger before pop reverse

    private AnimState _state = AnimState.Idle;
    /// <summary>
    /// Set on entry to every timed state. OnFrame derives wave steps, chirp phase and pop progress
    /// from the milliseconds since this moment rather than from tick counts, so a late tick does
    /// not stretch an animation.
    /// </summary>
    private DateTime _stateStartUtc;

    // Hover / linger state
    private bool _hovering;

    // Attract jitter
    private const int AttractJitterMs = 5000; // ±5s

    // Wave/Chirp state
    private int _waveIndex = 0;
    /// <summary>
    /// Mirrors _tagline.Length and is refreshed by both RecalcTagline and StartWave, which keeps
    /// the Substring calls in DrawAttractWave inside the tagline.
    /// </summary>
    private int _waveCharCount = 0;
    private int _waveDurationMs = 0;
    private int _chirpPulses = 0;
    private int _chirpDurationMs = 0;
    private int _chirpIntervalMs = 0;
    private bool _chirpOn = false;

    // Pop state
    private double _popProgress = 0.0; // 0..1 during PopForward
    /// <summary>
    /// Runs from 0 (fully popped) to 1 (settled) and uses the same duration as the forward pop.
    /// </summary>
    private double _reverseProgress = 0.0;

    // Pop geometry
    private const int SplitOffsetPx = 35;         // base spread offset from center
    private const int SplitSpacingPx = 8;         // spacing between words

    // --- Public properties ---

    private string _left = "";
    [System.ComponentModel.Category("AnimatedSplitLabel")]
    public string LeftText
    {
        get => _left;
        // Rebuilding the tagline keeps the left text as its prefix, which DrawPop relies on when
        // it takes the remainder after _left.Length.
        set { _left = value ?? ""; RecalcTagline(); Invalidate(); }
    }

    private string _right = "";
    [System.ComponentModel.Category("AnimatedSplitLabel")]
    public string RightText
    {
        get => _right;
        set { _right = value ?? ""; RecalcTagline(); Invalidate(); }
    }

    private string _center = "";
    [System.ComponentModel.Category("AnimatedSplitLabel")]
    public string CenterText
    {
        get => _center;
        // The center text is not part of the tagline, so only a repaint is needed.
        set { _center = value ?? ""; Invalidate(); }
    }

    private bool _enableAttract = true;
    [System.ComponentModel.Category("AnimatedSplitLabel")]
    public bool EnableAttractMode
    {
        get => _enableAttract;
        set
        {
            _enableAttract = value;
            // Turning attract off stops only the scheduling timer. A wave or chirp already running
            // still finishes, and at its end ScheduleNextAttract sees the flag and schedules
            // nothing.
            if (!_enableAttract)
            {
                _attractScheduleTimer.Stop();
                return;
            }
            ScheduleNextAttract();
        }
    }

    private int _attractInterval = AppConstants.UI.ANIMATED_SPLIT_LABEL_ATTRACT_INTERVAL_MS; // average milliseconds between attracts (configurable)
    [System.ComponentModel.Category("AnimatedSplitLabel")]
    [Description("Average milliseconds between attract animations (± jitter).")]
    public int AttractInterval
    {
        get => _attractInterval;
        // Floored at 1000 ms. With the ±5000 ms jitter the interval can still go below zero, and
        // ScheduleNextAttract raises that to 500 ms; for example, 1000 + (-5000) becomes 500.
        set { _attractInterval = Math.Max(1000, value); ScheduleNextAttract(); }
    }

    private int _popDurationMs = AppConstants.UI.ANIMATED_SPLIT_LABEL_POP_DURATION_MS;
    [System.ComponentModel.Category("AnimatedSplitLabel")]
    [Description("Pop animation duration in milliseconds.")]
    public int PopAnimationDuration
    {
        get => _popDurationMs;
        // This value divides elapsed time for both the forward and the reverse pop, so the 60 ms
        // floor keeps the divisor from being zero.
        set { _popDurationMs = Math.Max(60, value); }
    }

    private int _shynessMs = AppConstants.UI.ANIMATED_SPLIT_LABEL_SHYNESS_MS; // hover dwell before pop (configurable)
    [System.ComponentModel.Category("AnimatedSplitLabel")]
    [Description("Hover delay before pop animation starts (ms).")]
    public int Shyness
    {
        get => _shynessMs;
        // Floored at 1 ms, the least interval its dwell timer takes.
        set { _shynessMs = Math.Max(1, value); }
    }

    private int _lingerMs = 5000; // linger after mouse leaves (configurable)
    [System.ComponentModel.Category("AnimatedSplitLabel")]
    [Description("Time the hashtag remains visible after mouse leaves (ms).")]
    public int LingeringDuration
    {
        get => _lingerMs;
        // Floored at 1 ms, the least interval its linger timer takes.
        set { _lingerMs = Math.Max(1, value); }
    }

    // Raised when the pop animation starts
    public event EventHandler? AnimationStarted;

    // Helper: get theme-aware text color based on parent background
    private Color NormalTextColor => GetThemeAwareTextColor();

    // Pulse color for chirp
    private Color ChirpPulseColor => GetThemeAwarePulseColor();

    // Crimson for hashtag
    private Color HashtagCrimson => GetThemeAwareHashtagColor();

    /// <summary>
    /// A parent ForeColor other than the system default takes priority. Otherwise the parent's
    /// brightness picks light grey on dark backgrounds, and with no parent the null-lifted
    /// comparison is false, so light-theme colours are used.
    /// </summary>
    private Color GetThemeAwareTextColor()
    {
        // Use parent's ForeColor if available (follows parent theme)
        if (Parent != null && Parent.ForeColor != SystemColors.ControlText)
            return Parent.ForeColor;
        // Fallback: detect dark vs light background
        bool isDark = Parent?.BackColor.GetBrightness() < 0.5f;
        return isDark ? Color.FromArgb(200, 200, 200) : SystemColors.GrayText;
    }

    private Color GetThemeAwarePulseColor()
    {
        // Uses the same brightness test as the text colour, where anything below 0.5 counts as
        // dark.
        bool isDark = Parent?.BackColor.GetBrightness() < 0.5f;
        return isDark ? Color.FromArgb(180, 180, 180) : Color.FromArgb(100, 100, 100);
    }

    private Color GetThemeAwareHashtagColor()
    {
        // Crimson works on both but slightly adjust for contrast
        bool isDark = Parent?.BackColor.GetBrightness() < 0.5f;
        return isDark ? Color.FromArgb(255, 100, 120) : Color.FromArgb(220, 20, 60);
    }

    private string _tagline = ""; // computed: left + " " + right, or left alone when right is blank
    // Waving variables (indices)
    private int _waveWindow = 3; // number of characters highlighted
    /// <summary>
    /// Each 60 ms of elapsed time moves the highlight by one character; StartWave resets this value
    /// and _waveWindow on every wave.
    /// </summary>
    private int _waveStepMs = 60; // per-step advancement delay

    // Random: reuse existing instance for random decisions (no new instances per call)
    private readonly Random _rng = new Random();

    public AnimatedSplitLabel()
    {
        // Basic control setup
        SetStyle(ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw |
                 ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI Emoji", FontSizeNormal, FontStyle.Regular, GraphicsUnit.Point);
        // Parent is not yet assigned while the constructor runs, so this resolves to
        // SystemColors.Control.
        BackColor = Parent?.BackColor ?? SystemColors.Control;

        // Gives about 33 frames per second. The interval sets how smoothly timed states advance
        // but not how long they last, since durations come from wall-clock time.
        _frameTimer = new Timer { Interval = 30 };
        _frameTimer.Tick += OnFrame;
        _frameTimer.Start();

        _attractScheduleTimer = new Timer();
        // The tick does not stop this timer. If an attract starts, the timer keeps running until a
        // later tick finds a non-Idle state, at which point ScheduleNextAttract stops it; the
        // attract's own end rearms it.
        _attractScheduleTimer.Tick += (s, e) =>
        {
            // Only trigger attract if still allowed (mouse may have entered)
            BeginRandomAttract();
        };

        // With the default 15000 ms, the first attract comes after a jittered 10 to 20 seconds.
        ScheduleNextAttract();

        // Mouse handlers
        MouseEnter += (s, e) => { BeginShyness(); };
        MouseLeave += (s, e) => { HandleMouseLeave(); };

        // Initial tagline
        RecalcTagline();
    }

    /// <summary>
    /// The shyness and linger timers exist only while a dwell or linger is pending, which is why
    /// they use null-conditional calls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _frameTimer?.Stop();
            _frameTimer?.Dispose();
            _attractScheduleTimer?.Stop();
            _attractScheduleTimer?.Dispose();
            _shynessTimer?.Stop();
            _shynessTimer?.Dispose();
            _lingerTimer?.Stop();
            _lingerTimer?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void BeginShyness()
    {
        // The flag is set before the early return, so a re-entry during Linger is recorded. The
        // linger countdown is not cancelled, however, and it still plays the reverse when it
        // fires.
        _hovering = true;

        // If already popped or popped+lingering, don't interrupt on hover
        if (_state == AnimState.PopForward || _state == AnimState.Popped || _state == AnimState.Linger)
            return;

        // Any pending dwell is discarded, so re-entering restarts the full Shyness wait. Entry
        // during PopReverse reaches this point too, and a completed dwell then restarts the pop
        // from progress 0.
        CancelShyness();

        // Start hover shyness dwell; if hover persists for Shyness ms, start pop animation
        _shynessTimer = new Timer { Interval = _shynessMs };
        _shynessTimer.Tick += (s, e) =>
        {
            _shynessTimer.Stop();
            _shynessTimer.Dispose();
            _shynessTimer = null;
            if (_hovering)
            {
                // StartPop runs before the event is raised, so handlers already see the PopForward
                // state.
                StartPop();
                AnimationStarted?.Invoke(this, EventArgs.Empty);
            }
        };
        _shynessTimer.Start();
    }

    private void CancelShyness()
    {
        if (_shynessTimer != null)
        {
            _shynessTimer.Stop();
            _shynessTimer.Dispose();
            _shynessTimer = null;
        }
    }

    private void HandleMouseLeave()
    {
        _hovering = false;
        // Cancelling the dwell here means a hover shorter than Shyness never pops.
        CancelShyness();

        // Leaving during PopForward jumps straight to Linger, which paints the full pop frame, so
        // a half-finished pop snaps to its end. In any other state, leaving only clears the hover
        // flag.
        if (_state == AnimState.PopForward || _state == AnimState.Popped)
        {
            BeginLingering();
        }
    }

    private void BeginLingering()
    {
        _state = AnimState.Linger;
        _stateStartUtc = DateTime.UtcNow;
        // Any earlier linger timer is replaced, so only one countdown can trigger the reverse.
        _lingerTimer?.Stop();
        _lingerTimer?.Dispose();
        _lingerTimer = new Timer { Interval = _lingerMs };
        // Acts as a one-shot: the tick stops and releases the timer before it starts the reverse.
        _lingerTimer.Tick += (s, e) =>
        {
            _lingerTimer.Stop();
            _lingerTimer.Dispose();
            _lingerTimer = null;
            BeginPopReverse();
        };
        _lingerTimer.Start();
        Invalidate();
    }

    private void ScheduleNextAttract()
    {
        // Stopping first makes every call a reset, so repeated calls never stack schedules.
        _attractScheduleTimer.Stop();
        if (!_enableAttract) return;
        if (_state != AnimState.Idle) return; // do not start a new attract over an active one

        // The upper bound of Random.Next is exclusive, hence the +1, which makes the jitter -5000
        // to 5000 inclusive; for example, 15000 + 3200 gives 18200 ms.
        int jitter = _rng.Next(-AttractJitterMs, AttractJitterMs + 1);
        _attractScheduleTimer.Interval = Math.Max(500, _attractInterval + jitter);
        _attractScheduleTimer.Start();
    }

    private void BeginRandomAttract()
    {
        if (!_enableAttract) { ScheduleNextAttract(); return; }
        // While hovering in Idle, the attract is pushed back by a fresh interval. Outside Idle,
        // ScheduleNextAttract only stops the timer, and the end of the running animation rearms
        // it.
        if (_state != AnimState.Idle || _hovering) { ScheduleNextAttract(); return; }

        // Next(2) returns 0 or 1, so each attract has an even chance.
        int choice = _rng.Next(2); // 0: wave, 1: chirp
        if (choice == 0)
        {
            StartWave();
        }
        else
        {
            StartChirp();
        }
    }

    private void StartWave()
    {
        _state = AnimState.AttractWave;
        _stateStartUtc = DateTime.UtcNow;
        // With an empty tagline the count is 0, and OnFrame returns to Idle on the next tick.
        _waveCharCount = _tagline.Length;
        _waveWindow = 3;
        _waveStepMs = 60;
        // Lasts 2000 to 3000 ms inclusive, which at 60 ms per step is roughly 33 to 50 highlight
        // moves.
        _waveDurationMs = _rng.Next(2000, 3001); // 2-3s
        _waveIndex = 0;
        Invalidate();
    }

    private void StartChirp()
    {
        _state = AnimState.AttractChirp;
        _stateStartUtc = DateTime.UtcNow;
        _chirpPulses = _rng.Next(3, 5); // 3-4 pulses
        _chirpDurationMs = _rng.Next(600, 801); // 600-800ms
        // Each pulse is one on phase and one off phase. For example, 700 ms over 3 pulses gives
        // 700 / 6 = 116 ms per phase; the smallest possible value, 600 / 8 = 75, stays above the
        // 60 ms floor.
        _chirpIntervalMs = Math.Max(60, _chirpDurationMs / (_chirpPulses * 2));
        _chirpOn = true;
        Invalidate();
    }

    private void StartPop()
    {
        _state = AnimState.PopForward;
        _stateStartUtc = DateTime.UtcNow;
        _popProgress = 0.0;
        _attractScheduleTimer.Stop(); // avoid attract duplicates while popped
        Invalidate();
    }

    private void BeginPopReverse()
    {
        _state = AnimState.PopReverse;
        _stateStartUtc = DateTime.UtcNow;
        _reverseProgress = 0.0;
        Invalidate();
    }

    /// <summary>
    /// Advances only the active state. Each timed case compares elapsed wall-clock milliseconds
    /// with its duration, and when finished it returns to Idle and rearms attracts, except
    /// PopForward, which settles in Popped.
    /// </summary>
    private void OnFrame(object sender, EventArgs e)
    {
        DateTime now = DateTime.UtcNow;
        switch (_state)
        {
            case AnimState.AttractWave:
            {
                int elapsed = (int)(now - _stateStartUtc).TotalMilliseconds;
                if (elapsed >= _waveDurationMs || _waveCharCount <= 0)
                {
                    _state = AnimState.Idle;
                    ScheduleNextAttract();
                }
                else
                {
                    // Sequential advancement: highlight moves across each char one by one, then returns.
                    int step = elapsed / _waveStepMs;
                    // last is the highest index, and the wave bounces 0..last..0 over a cycle of
                    // 2*last steps. The floor of 1 keeps the cycle non-zero for a one-character
                    // line.
                    int last = Math.Max(1, _waveCharCount - 1);
                    int cycle = last * 2;
                    int m = step % cycle;
                    // For example, with 11 characters last is 10 and cycle is 20; step 13 gives m
                    // = 13, which is past last, so the index is 20 - 13 = 7 on the way back.
                    _waveIndex = (m <= last) ? m : (cycle - m);
                }
                Invalidate();
                break;
            }
            case AnimState.AttractChirp:
            {
                int elapsed = (int)(now - _stateStartUtc).TotalMilliseconds;
                if (elapsed >= _chirpDurationMs)
                {
                    _state = AnimState.Idle;
                    ScheduleNextAttract();
                }
                else
                {
                    // Even phases are bold: with 116 ms phases, elapsed 0–115 is on, 116–231 is
                    // off, and so on.
                    _chirpOn = ((elapsed / _chirpIntervalMs) % 2) == 0;
                }
                Invalidate();
                break;
            }
            case AnimState.PopForward:
            {
                int elapsed = (int)(now - _stateStartUtc).TotalMilliseconds;
                // For example, 150 ms into a 300 ms pop gives progress 0.5, and Min caps late
                // ticks at 1.
                _popProgress = Math.Min(1.0, elapsed / (double)_popDurationMs);
                if (_popProgress >= 1.0)
                {
                    _state = AnimState.Popped;
                }
                Invalidate();
                break;
            }
            case AnimState.Popped:
            {
                // Wait for mouse leave; independent Linger timer handles removal
                Invalidate();
                break;
            }
            case AnimState.Linger:
            {
                // Hold (no animation)
                Invalidate();
                break;
            }
            case AnimState.PopReverse:
            {
                int elapsed = (int)(now - _stateStartUtc).TotalMilliseconds;
                // Uses the same duration as the forward pop. Reaching Idle here is the only route
                // back to attracts after a pop.
                _reverseProgress = Math.Min(1.0, elapsed / (double)_popDurationMs);
                if (_reverseProgress >= 1.0)
                {
                    _state = AnimState.Idle;
                    ScheduleNextAttract();
                }
                Invalidate();
                break;
            }
        }
    }

    /// <summary>
    /// Painting reads only the fields that OnFrame and the setters update, so a repaint caused by
    /// resizing redraws the current frame.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        switch (_state)
        {
            case AnimState.AttractWave:
                DrawAttractWave(g);
                break;
            case AnimState.AttractChirp:
                DrawAttractChirp(g);
                break;
            case AnimState.PopForward:
                DrawPop(g, _popProgress);
                break;
            case AnimState.Popped:
                DrawPop(g, 1.0);
                break;
            case AnimState.Linger:
                // Hold pop frame; no waves/chirp interruption
                DrawPop(g, 1.0);
                break;
            case AnimState.PopReverse:
                DrawPopReverse(g, _reverseProgress);
                break;
            default:
                DrawIdle(g);
                break;
        }
    }

    private void DrawIdle(Graphics g)
    {
        // Uses its own 11 pt regular font rather than the control's Font, and centres the whole
        // tagline using TextRenderer measurement.
        using (var f = new Font("Segoe UI Emoji", FontSizeNormal, FontStyle.Regular, GraphicsUnit.Point))
        {
            SizeF size = TextRenderer.MeasureText(_tagline, f);
            int x = (Width - (int)size.Width) / 2;
            int y = (Height - (int)size.Height) / 2;
            TextRenderer.DrawText(g, _tagline, f, new Point(x, y), NormalTextColor);
        }
    }

    private void DrawAttractWave(Graphics g)
    {
        // Sequential advancement across characters with a small bold window.
        // One "step" per _waveStepMs; index advances 0..N-1 then returns.
        if (_waveCharCount <= 0) { DrawIdle(g); return; }

        // The fonts are created on every paint and released by the using declarations when the
        // method returns.
        using var regular = new Font("Segoe UI Emoji", FontSizeNormal, FontStyle.Regular, GraphicsUnit.Point);
        using var bold = new Font("Segoe UI Emoji", FontSizeWaveBold, FontStyle.Bold, GraphicsUnit.Point);

        // One base draw for the whole line (no per-char artifacts)
        SizeF baseSize = TextRenderer.MeasureText(_tagline, regular);
        int baseX = (Width - (int)baseSize.Width) / 2;
        int baseY = (Height - (int)baseSize.Height) / 2;
        // The full line is drawn once in regular weight, and the bold window is then painted over
        // it.
        TextRenderer.DrawText(g, _tagline, regular, new Point(baseX, baseY), NormalTextColor);

        // Highlight window: bold only on a small visible range.
        if (_waveIndex >= 0 && _waveIndex < _waveCharCount)
        {
            // Determine small window centered at _waveIndex
            int leftIdx = Math.Max(0, _waveIndex - 1);
            // The window covers the characters before, at and after the index, clipped at both
            // ends: index 0 gives characters 0–1, and index 7 gives 6–8.
            int rightIdx = Math.Min(_waveCharCount, _waveIndex + 2); // exclusive
            string window = _tagline.Substring(leftIdx, rightIdx - leftIdx);
            string prefix = (leftIdx > 0) ? _tagline.Substring(0, leftIdx) : "";
            SizeF prefixSize = (prefix.Length > 0) ? TextRenderer.MeasureText(prefix, regular) : new SizeF(0, 0);

            // Position bold window right after prefix with no spacing to reduce stitching
            int bx = baseX + (int)prefixSize.Width - 5;
            int by = baseY - 1;
            TextRenderer.DrawText(g, window, bold, new Point(bx, by), ForeColor);
        }
    }


    /// <summary>
    /// Off phases paint exactly like DrawIdle, so the line alternates between that frame and a bold
    /// 12 pt frame in the pulse colour. It is re-centred each time because the bold text is wider.
    /// </summary>
    private void DrawAttractChirp(Graphics g)
    {
        // Pulse the ENTIRE line between bold+pulse color and normal
        bool bold = _chirpOn;
        FontStyle style = bold ? FontStyle.Bold : FontStyle.Regular;
        float fontSize = bold ? FontSizeChirpBold : FontSizeNormal;
        Color col = bold ? ChirpPulseColor : NormalTextColor;

        using (var f = new Font("Segoe UI Emoji", fontSize, style, GraphicsUnit.Point))
        {
            SizeF size = TextRenderer.MeasureText(_tagline, f);
            int x = (Width - (int)size.Width) / 2;
            int y = (Height - (int)size.Height) / 2;
            TextRenderer.DrawText(g, _tagline, f, new Point(x, y), col);
        }
    }

    // Pop animation painter: measures and slides words horizontally away from the center.
    private void DrawPop(Graphics g, double progress01)
    {
        double p = Clamp01(progress01);
        // The spread uses only the first 40% of progress. For example, p = 0.2 gives t = 0.5 and
        // an ease of 1 - 0.5³ = 0.875, so the side words are offset by round(35 × 0.875) = 31 px
        // and the center text has alpha 223.
        double moveFactor = EaseOutCubic(Math.Min(p / 0.4, 1.0));
        double fontSizeCenter;
        // The center size holds at 12 pt until p = 0.4, grows to 18 pt by 0.6, then returns to 12
        // pt at 1; both p = 0.5 and p = 0.8 give 15 pt.
        if (p <= 0.4)
            fontSizeCenter = Lerp(FontSizeCenterBase, FontSizeCenterBase, p / 0.4); // stays at center font
        else if (p <= 0.6)
            fontSizeCenter = Lerp(FontSizeCenterBase, FontSizeCenterPeak, (p - 0.4) / 0.2); // grow to peak
        else
            fontSizeCenter = Lerp(FontSizeCenterPeak, FontSizeCenterBase, (p - 0.6) / 0.4); // shrink back

        using (var leftFont = new Font("Segoe UI Emoji", FontSizeNormal, FontStyle.Regular, GraphicsUnit.Point))
        using (var rightFont = new Font("Segoe UI Emoji", FontSizeNormal, FontStyle.Regular, GraphicsUnit.Point))
        using (var centerFont = new Font("Segoe UI Emoji", (float)fontSizeCenter, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Point))
        {
            SizeF lsize = g.MeasureString(_left, leftFont);
            SizeF rsize = g.MeasureString(_right, rightFont);
            SizeF csize = g.MeasureString(_center, centerFont);

            // The SplitSpacingPx values are the gaps between the parts. This width is used only to find left0,
            // the start of the centred three-part line.
            float totalWidth = lsize.Width + SplitSpacingPx + csize.Width + SplitSpacingPx + rsize.Width;
            float left0 = (Width - totalWidth) / 2f;
            float y = (Height - Math.Max(Math.Max(lsize.Height, rsize.Height), csize.Height)) / 2f;

            // The spread in whole pixels, 0 at rest and 35 when fully popped. It offsets the left
            // and right words, while the center text stays centred on the control.
            int spread = (int)Math.Round(SplitOffsetPx * moveFactor);

            // _tagline always begins with _left, so this is the remainder after the left text: a
            // space plus the right text, or empty when the right text is blank.
            string remainder = _tagline.Substring(_left.Length);
            SizeF remainderSize = g.MeasureString(remainder, leftFont);
            // The left word is moved left of left0 by both the spread and the width of that
            // remainder.
            float leftStart = left0 - spread - remainderSize.Width;

            using (var bL = new SolidBrush(NormalTextColor))
            {
                g.DrawString(_left, leftFont, bL, leftStart, y);

                // Alpha follows the spread ease, so the center text fades in over the first 40%
                // and is fully opaque from p = 0.4 on.
                using (var bC = new SolidBrush(Color.FromArgb((int)(255 * Clamp01(moveFactor)), HashtagCrimson)))
                {
                    // True center: compute target X for hashtag center.
                    float centerStart = (Width - csize.Width) / 2f;
                    g.DrawString(_center, centerFont, bC, centerStart, y);

                    // right word positioned to the right of centered hashtag with same anchor as left
                    float rightStart = centerStart + csize.Width + SplitSpacingPx + spread;
                    using (var bR = new SolidBrush(NormalTextColor))
                    {
                        g.DrawString(_right, rightFont, bR, rightStart, y);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Mirrors DrawPop but keeps the center font fixed at 12 pt. The spread eases in cubically, so
    /// it stays wide at first and closes late: at p = 0.5 it is still round(35 × (1 - 0.125)) = 31
    /// px, while the center alpha falls linearly to 127.
    /// </summary>
    private void DrawPopReverse(Graphics g, double reverseProgress01)
    {
        double p = Clamp01(reverseProgress01);
        double inverse = EaseInCubic(p);
        double moveFactor = 1.0 - p;
        using (var leftFont = new Font("Segoe UI Emoji", FontSizeNormal, FontStyle.Regular, GraphicsUnit.Point))
        using (var rightFont = new Font("Segoe UI Emoji", FontSizeNormal, FontStyle.Regular, GraphicsUnit.Point))
        using (var centerFont = new Font("Segoe UI Emoji", FontSizeCenterBase, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Point))
        {
            SizeF lsize = g.MeasureString(_left, leftFont);
            SizeF csize = g.MeasureString(_center, centerFont);
            SizeF rsize = g.MeasureString(_right, rightFont);

            float totalWidth = lsize.Width + SplitSpacingPx + csize.Width + SplitSpacingPx + rsize.Width;
            float left0 = (Width - totalWidth) / 2f;
            float y = (Height - Math.Max(Math.Max(lsize.Height, rsize.Height), csize.Height)) / 2f;

            int spread = (int)Math.Round(SplitOffsetPx * (1.0 - inverse));

            string remainder = _tagline.Substring(_left.Length);
            SizeF remainderSize = g.MeasureString(remainder, leftFont);
            float leftStart = left0 - spread - remainderSize.Width;

            using (var bL = new SolidBrush(NormalTextColor))
            {
                g.DrawString(_left, leftFont, bL, leftStart, y);

                using (var bC = new SolidBrush(Color.FromArgb((int)(255 * Clamp01(moveFactor)), HashtagCrimson)))
                {
                    // True center: compute target X for hashtag center.
                    float centerStart = (Width - csize.Width) / 2f;
                    g.DrawString(_center, centerFont, bC, centerStart, y);

                    // right word positioned to the right of centered hashtag with same anchor as left
                    float rightStart = centerStart + csize.Width + SplitSpacingPx + spread;
                    using (var bR = new SolidBrush(NormalTextColor))
                    {
                        g.DrawString(_right, rightFont, bR, rightStart, y);
                    }
                }
            }
        }
    }

    private void RecalcTagline()
    {
        // A blank or whitespace-only right text drops the joining space: "Go" with "  " gives
        // "Go", and "Go" with "fast" gives "Go fast".
        _tagline = string.IsNullOrWhiteSpace(_right) ? _left : (_left + " " + _right);
        _waveCharCount = _tagline.Length;
    }

    // --- Utility ---

    private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    /// <summary>
    /// Clamping t keeps the result between a and b even if a phase ratio overshoots.
    /// </summary>
    private static double Lerp(double a, double b, double t) => a + (b - a) * Clamp01(t);
    private static double EaseOutCubic(double t)
    {
        t = Clamp01(t);
        // Starts fast and slows to a stop; for example, t = 0.5 gives 0.875.
        return 1 - Math.Pow(1 - t, 3);
    }

    private static double EaseInCubic(double t)
    {
        t = Clamp01(t);
        // Starts slow and speeds up toward the end; for example, t = 0.5 gives 0.125.
        return t * t * t;
    }
}
