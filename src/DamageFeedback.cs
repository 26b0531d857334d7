/*
 * Shows floating combat numbers over ships and obstacles. CreateDamageText turns a DamageResult
 * into a DamageText entry and passes it to the tactical UI. The entry is either new or a recent
 * entry for the same target that absorbs the hit. Update moves each entry through a timeline:
 * pop-out scaling, a hold, an upward drift with a fade, then removal. OnGUI projects each entry to
 * screen space and draws it with an eight-way outline. All three share the damageGroups list and
 * the StageTacticalView cached in Start, so they need Start to have run.
 */
using Backend.Tactical;
using UnityEngine;
using System.Collections.Generic;

public class DamageFeedback : SingletonMono<DamageFeedback>, IMessageReceiver
{
    [System.Flags]
    public enum DamageType
    {
        /// <summary>
        /// Bit 0 separates the pairs that CreateDamageText groups together: with it cleared, Hull
        /// (2) and Shield (3) both become 2, and Miss (4) and Obstacle (5) both become 4.
        /// </summary>
        Hull = 2,
        Shield = 1|2,
        Miss = 4,
        Obstacle = 5,
    }

    /// <summary>
    /// Style for every label; each label is drawn in a 100 by 100 rectangle centred on the
    /// projected point.
    /// </summary>
    public GUIStyle fontStyle;
    public Color shieldHitColor = Color.blue;
    public Color missHitColor = Color.white;
    public Color hullHitColor = Color.red;
    public Color obstacleHitColor = Color.grey;
    public Color shieldHitOutlineColor = Color.black;
    public Color missHitOutlineColor = Color.black;
    public Color hullHitOutlineColor = Color.black;
    public Color obstacleHitOutlineColor = Color.black;
    /// <summary>
    /// Pixel distance of the eight outline copies drawn around each label in OnGUI.
    /// </summary>
    public int textOutlineSize = 1;
    
    /// <summary>
    /// Seconds an entry stays at its spot and accepts further hits before it starts to drift.
    /// Update compares the raw timer to it, while the grouping check divides the timer by
    /// durationScale first.
    /// </summary>
    public float textGroupDuration = 1f;
    /// <summary>
    /// Seconds of drifting and fading after textGroupDuration; the entry is removed once both have
    /// passed.
    /// </summary>
    public float textDuration = 2f;
    public float textExtrudeOverscaling = 1f;
    public float textExtrudeDuration = .2f;
    public float textExtrudeScale = 1f;
    /// <summary>
    /// Length of the final fade. Alpha is the remaining drift time divided by textAlphaTime,
    /// applied only below 1. With textDuration 2 and 0.5 here, the text is opaque until 0.5 s
    /// remain and has alpha 0.5 at 0.25 s remaining.
    /// </summary>
    public float textAlphaTime = .5f;
    public float textFinalOffset = 20f;
    /// <summary>
    /// Fraction of the remaining distance to textFinalOffset covered in each Update, so the drift
    /// slows as it nears the end.
    /// </summary>
    public float textAnimDamp = 0.1f;
    public float textInitialOffset = 10;
    
    public float missDurationScale = 1;
    /// <summary>
    /// Added to the upward offset of miss labels; the default -20 draws them 20 pixels lower than
    /// other labels.
    /// </summary>
    public float missOffset = -20;

    /// <summary>
    /// Live entries in creation order. Update removes them in place, and CreateDamageText searches
    /// them front to back, so the oldest matching entry receives a merged hit.
    /// </summary>
    List<DamageText> damageGroups;
    
    private const int shieldMask = 1 << 30;
    private const int armordMask = unchecked(1 << 31);
    private const int hullMask = (1 << 30) | (1 << 31);
    
    StageTacticalView stv;
    void OnEnable()
    {
    }

    void OnDisable()
    {
    }

    // Use this for initialization
    void Start ()
    {
        damageGroups = new List<DamageText>();
        // Cached once; OnGUI reads its camera mode and CreateDamageText its UI state.
        stv = GameStage.Ref.GetStage<StageTacticalView>();
    }

    // Update is called once per frame
    void Update ()
    {
        int i = damageGroups.Count;

        // Walks backwards so RemoveAt(i) only shifts entries that were already processed this
        // frame.
        while ((--i) >= 0)
        {
            DamageText dmgtext = damageGroups[i];

            //Apply extrusion
            float currentExtrudeDuration = textExtrudeDuration * dmgtext.durationScale;
            dmgtext.RefreshPos();

            dmgtext.timer += GameTime.deltaTime;
            if (dmgtext.timer < currentExtrudeDuration)
            {
                float extrudeSpeedup = 1f;
                // Pop-out phase, stretched by durationScale: scale climbs linearly from 1 to 1 +
                // textExtrudeScale * overScale at the half-way point, then falls back toward 1.
                // With a 0.2 s duration, scale 1 and overScale 1, the timer gives 1.5 at 0.05, 2
                // at 0.1 and 1.5 again at 0.15.
                if (dmgtext.timer < currentExtrudeDuration/2f)
                {
                    extrudeSpeedup = 1f + textExtrudeScale * dmgtext.overScale * (dmgtext.timer / ( currentExtrudeDuration / 2f));
                }
                else
                {
                    extrudeSpeedup = 1f + textExtrudeScale * dmgtext.overScale * (1 - (( dmgtext.timer - currentExtrudeDuration / 2f ) / ( currentExtrudeDuration / 2f)));
                }
                dmgtext.scale = extrudeSpeedup;
            }
            //Wait for the floating text
            else if (dmgtext.timer < textGroupDuration)
            {
                TacticalShip ship = dmgtext.visualObj.TacticalObject as TacticalShip;
                if (ship != null)
                {
                    // The hold ends early by jumping the timer to textGroupDuration. This happens
                    // for a destroyed target, or for a shield label once the ship's shield
                    // integrity is gone.
                    if(ship.state == TacticalObject.State.Destroyed || (dmgtext.type == DamageType.Shield && ship.shieldIntegrity <= 0))
                    {
                        dmgtext.timer = textGroupDuration;
                    }
                }
            }
            //Apply floating text movement
            else if ( dmgtext.timer - textGroupDuration < textDuration )
            {
                // Miss labels keep their offset and only fade.
                if (dmgtext.type != DamageType.Miss)
                {
                    dmgtext.currentOffset += (textFinalOffset - dmgtext.currentOffset) * textAnimDamp;
                }

                //Make text to fade
                float newAlpha = ((textDuration - (dmgtext.timer - textGroupDuration)) / textAlphaTime);
                if (newAlpha < 1.0f)
                {
                    dmgtext.alpha = newAlpha;
                }
            }
            //Delete after duration
            else
            {
                // Removal is the last branch, so an entry lives textGroupDuration plus
                // textDuration seconds unless a later hit resets its timer.
                damageGroups.RemoveAt(i);
            }
        }
    }

    void OnGUI()
    {
        // Without a main camera there is nothing to project onto; cinematic mode below hides all
        // labels.
        if (Camera.main == null)
        {
            return;
        }

        if(stv.tacticalController.cameraMode == TacticalController.CameraMode.Cinematic)
        {
            return;
        }

        foreach (DamageText damageText in damageGroups)
        {
            Vector3 pos = Camera.main.WorldToScreenPoint(damageText.pos);
            // A negative depth means the point is behind the camera, where the projection would
            // mirror it onto the screen.
            if (pos.z < 0f)
            {
                continue;
            }
            
            // Screen space counts y from the bottom and GUI space from the top, so y is flipped
            // before the upward offsets are subtracted.
            pos.y = Screen.height - pos.y;
            pos.y -= damageText.currentOffset + textInitialOffset + (damageText.type == DamageType.Miss ? missOffset : 0);

            //Scale matrix
            Matrix4x4 OldMatrix = GUI.matrix;
            // Scales every following label around the text position. The matrix saved just above
            // is restored at the end of the loop so scales don't compound across entries.
            GUIUtility.ScaleAroundPivot (damageText.scale * Vector3.one, pos);
            
            // Hull colours are the default, used for Hull and for any value not listed.
            Color c = hullHitColor;
            Color o = hullHitOutlineColor;
            switch(damageText.type)
            {
                case DamageType.Miss: c = missHitColor; o = missHitOutlineColor; break;
                case DamageType.Shield: c = shieldHitColor; o = shieldHitOutlineColor; break;
                case DamageType.Obstacle: c = obstacleHitColor; o = obstacleHitOutlineColor; break;
                default: break;
            }

            //Apply alpha
            c.a *= damageText.alpha;
            // c.a already includes the fade, so the outline fades with the text and disappears at
            // alpha 0.
            o.a *= c.a;

            //Draw text outline
            if (o.a > 0)
            {
                // The outline is the label drawn at the four diagonal and four straight offsets of
                // textOutlineSize, behind the main text drawn last.
                GUI.color = o;
                GUI.Label(new Rect(pos.x - 50 - textOutlineSize, pos.y - 50 - textOutlineSize, 100, 100), damageText.text, fontStyle);
                GUI.Label(new Rect(pos.x - 50 - textOutlineSize, pos.y - 50 + textOutlineSize, 100, 100), damageText.text, fontStyle);
                GUI.Label(new Rect(pos.x - 50 + textOutlineSize, pos.y - 50 - textOutlineSize, 100, 100), damageText.text, fontStyle);
                GUI.Label(new Rect(pos.x - 50 + textOutlineSize, pos.y - 50 + textOutlineSize, 100, 100), damageText.text, fontStyle);

                GUI.Label(new Rect(pos.x - 50, pos.y - 50 - textOutlineSize, 100, 100), damageText.text, fontStyle);
                GUI.Label(new Rect(pos.x - 50, pos.y - 50 + textOutlineSize, 100, 100), damageText.text, fontStyle);

                GUI.Label(new Rect(pos.x - 50 - textOutlineSize, pos.y - 50, 100, 100), damageText.text, fontStyle);
                GUI.Label(new Rect(pos.x - 50 + textOutlineSize, pos.y - 50, 100, 100), damageText.text, fontStyle);
            }

            //Draw text
            GUI.color = c;
            GUI.Label(new Rect(pos.x - 50, pos.y - 50, 100, 100), damageText.text, fontStyle);

            //Reset GUI matrix
            GUI.matrix = OldMatrix;
        }
    }

    public void CreateDamageText (DamageResult dr, TacticalObjectVisual visualObj)
    {
        // Each DamageResult is shown at most once; the flag is set at the end of this method.
        if(dr.frontEndProcessed)
        {
            return;
        }
        if(visualObj == null)
        {
            return;
        }
        // Fighters get no labels.
        if(visualObj.TacticalObject is TacticalFighter)
        {
            return;
        }

        //Obtain dmg state
        DamageType sourceType;
        // Order decides the type. A hit fully absorbed by shields counts as Shield even if missed
        // is set; a miss comes next, then any hit on an obstacle visual, then hull damage.
        // Anything else shows nothing.
        if (dr.shieldHit && dr.hullDamageTaken == 0)
        {
            sourceType = DamageType.Shield;
        }
        else if(dr.missed)
        {
            sourceType = DamageType.Miss;
        }
        else if(visualObj is TacticalObstacleVisual)
        {
            sourceType = DamageType.Obstacle;
        }
        else if(dr.hullDamageTaken > 0)
        {
            sourceType = DamageType.Hull;
        }
        else
        {
            return;
        }

        // Raw shield and hull damage are summed and truncated, so 12.7 and 3.6 give 16.
        int dmg = (int)(dr.rawHullDamageTaken + dr.rawShieldDamageTaken);

        // Zero or negative totals show nothing, except for misses, which show text instead of a
        // number.
        if (dmg <= 0 && !dr.missed)
        {
            return;
        }

        string sourceStr = dmg.ToString();

        //Modify string base on state
        if (sourceType == DamageType.Miss)
        {
            sourceStr = Localization.Get().GetText("FE_TACTICAL_MISS");
        }
        // Checked after the miss text, so a one-kill-shot label replaces any number or miss text.
        if(dr.oneKillShot)
        {
            sourceStr = Localization.Get().GetText("FE_TACTICAL_CRITICAL");
        }

        DamageText auxDamageText = null;
        //Look for a group to add this damage
        for (int i = 0; i < damageGroups.Count; ++i)
        {
            DamageText dmgtext = damageGroups[i];
            // A hit joins an entry for the same visual if that entry is still in its hold window
            // (timer divided by durationScale) and in the same type pair, Hull/Shield or
            // Miss/Obstacle.
            if( dmgtext.visualObj == visualObj && dmgtext.timer / dmgtext.durationScale < textGroupDuration && ((int)dmgtext.type & ~1) == ((int)sourceType & ~1))
            {
                auxDamageText = dmgtext;
                break;
            }
        }
        
        //create damagetext group if there is none
        if (auxDamageText == null)
        {
            auxDamageText = new DamageText(sourceStr, sourceType, visualObj);
            damageGroups.Add(auxDamageText);
        }
        else
        {
            // Numeric labels are summed: an entry showing 120 that takes 35 more becomes 155. If
            // either text is not a number, such as a localized label, the text is kept. The entry
            // keeps its first type and colour.
            if(auxDamageText.type == DamageType.Hull || auxDamageText.type == DamageType.Shield)
            {
                int auxValue = -1;
                int sourceValue;
                if(int.TryParse(auxDamageText.text, out auxValue) && int.TryParse(sourceStr, out sourceValue))
                {
                    auxDamageText.text = (auxValue + sourceValue).ToString();
                }
            }
            // Restarting the timer replays the pop-out scaling and holds the label in place again.
            auxDamageText.timer = 0f;
        }

        // The UI receives the entry, new or merged, before the miss and shield settings below are
        // applied to it.
        stv.uiStateTactical.PushDamageEvent(auxDamageText);
        if (sourceType == DamageType.Miss)
        {
            auxDamageText.durationScale = missDurationScale;
        }
        if (sourceType == DamageType.Shield)
        {
            // Shield hits pop out further with a larger flanking multiplier.
            auxDamageText.overScale = textExtrudeOverscaling * dr.flankingMultiplier;
        }
        dr.frontEndProcessed = true;
        return;
    }

    public void OnMessage(Message message)
    {
    }
}
