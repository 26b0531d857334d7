/*
 * Drives the light of one key on a Logitech keyboard through the LED SDK, as a steady color, a
 * short flash or an ongoing pulse. Set records the color and intensity and sends the scaled color
 * to the SDK when LogitechKeyboardManager reports it available. Update must be called once per
 * frame so it can advance the flash or pulse timers by Time.deltaTime. Setting either Flash or
 * Pulse clears the other, so a key never does both.
 */
using UnityEngine;

public class LogitechKey {
    public LedCSharp.LGKey keyCode;
    public Color color = Color.black;
    public float intensity;
    public int row, column;

    private bool flash = false;
    private bool pulse = false;

    public float flashDuration = .2f;
    public float pulseDuration = .5f;

    public float pulseMinIntensity = .2f;
    public float pulseMaxIntensity = 1f;
    public float pulseSpeed = 1;
    public float flashInterval  = .1f; // When flashing, change every this amount of time (seconds)

    /// <summary>
    /// flashTimer measures total flash time against flashDuration, and flashIntervalTimer measures
    /// each on/off phase against flashInterval. With the defaults, the key goes black at about 0.1
    /// s, turns back on at about 0.2 s and is then Reset to black.
    /// </summary>
    float flashTimer = 0f;
    float flashIntervalTimer = 0f;
    float pulseTimer = 0f;
    bool pulseIncrementing = true;
    bool flashOn = true;

    // Returns value of Flash property
    public bool Flash {
        get { return flash; }
        // Enabling the flash lights the key at once in its stored color at intensity 1, so the
        // first on-phase shows without waiting for Update.
        set {
            if (Pulse) {
                Pulse = false; // Turn pulse off, we don't want to do two different things to the same key at once
            }
            flash = value;
            if (flash) {
                flashTimer = 0.0f;
                flashOn = true;
                Set(flashOn ? color : Color.black);
            }
        }
    }

    public bool Pulse {
        get { return pulse; }
        set {
            if (Flash) {
                Flash = false; // Turn flash off, we don't want to do two different things to the same key at once
            }
            pulse = value;
            if (pulse) {
                pulseTimer = 0.0f;
                pulseIncrementing = true;
            }
        }
    }

    public LogitechKey() {
        keyCode = LedCSharp.LGKey.None;
        Reset();
    }

    public void Reset() {
        Flash = false;
        Pulse = false;
        Set(Color.black, 0f);
    }

    /// <summary>
    /// Stores the unscaled color and the intensity, then sends color times intensity scaled to
    /// 0–100 per channel. The int cast truncates, so a channel of 0.5 at intensity 0.5 becomes 25.
    /// Returns this so calls can be chained.
    /// </summary>
    public LogitechKey Set(Color color, float intensity = 1f) {
        this.color = color;
        this.intensity = intensity;
        Color newcolor = color * intensity;

        if (LogitechKeyboardManager.Available()) {
            LedCSharp.LogitechGSDK.LogiLedSetLightingForKeyWithKeyName(keyCode, (int)(100f * newcolor.r),
                                                                                           (int)(100f * newcolor.g),
                                                                                           (int)(100f * newcolor.b)); // 0-100
        }
        return this;
    }

    public void Update() {
        if (Flash) {
            flashTimer += Time.deltaTime;
            flashIntervalTimer += Time.deltaTime;
            if (flashIntervalTimer >= flashInterval) {
                flashIntervalTimer -= flashInterval;
                flashOn = !flashOn;
                // Set overwrites color, so it is saved here and restored afterwards. This keeps
                // the key's real color across the black off-phase.
                Color keyColor = color;
                Set(flashOn ? keyColor : Color.black);
                color = keyColor;
            }

            if (flashTimer >= flashDuration) {
                Reset();
            }
        } else if (Pulse) {
            // pulseTimer runs from 0 to pulseDuration, scaled by pulseSpeed. Each overrun flips
            // the direction and carries over the excess time.
            pulseTimer += Time.deltaTime * pulseSpeed;
            if (pulseTimer > pulseDuration) {
                pulseTimer -= pulseDuration;
                pulseIncrementing = !pulseIncrementing;
            }

            // With the defaults and pulseTimer at 0.25 while rising, the intensity is Lerp(0.2, 1,
            // 0.5) = 0.6. Passing the stored color back to Set keeps it unchanged.
            float pulseIntensity = 
                Mathf.Lerp(
                    pulseIncrementing ? pulseMinIntensity : pulseMaxIntensity, 
                    pulseIncrementing ? pulseMaxIntensity : pulseMinIntensity, 
                    pulseTimer / pulseDuration);
            Set(color, pulseIntensity);
        }
    }
}
