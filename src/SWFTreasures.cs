/*
 * Places anomaly markers: on each MessageRefreshTreasures it projects the listed anomaly visuals
 * to stage coordinates and sends them to Flash as one "x;y|x;y" string with the message's alpha
 * and the vertical UI scale.
 */
using UnityEngine;
using System.Text;
using Backend;
using Backend.Civilizations;
using Backend.Galaxy;
using Scaleform;

public class SWFTreasures : SWFMovie
{
   const float    FLAWIDTH_HALF            = 960.0f;
   const float    FLAHEIGHT_HALF           = 540.0f;

   StringBuilder  builder = new StringBuilder();
   
   public SWFTreasures(string swfPath)
      : base(swfPath, ScaleModeType.SM_NoScale)
   {
   }
   
   public void OnTreasureSet()
   {
      Debug.Log("TreasureLOG");
   }

   public override void OnMessage(Message message)
   {

      if (message.IsType<MessageRefreshTreasures>())
      {
         // No projection is possible without a main camera, so the refresh is skipped.
         if (Camera.main == null) { return; }
         
         MessageRefreshTreasures msg_type = (MessageRefreshTreasures)message;
         // Reuses one builder across messages; resetting the length empties it.
         builder.Length = 0;

         for (int i = 0; i < msg_type.Get().Count; i++)
         {
            AnomalyVisual sv = msg_type.Get()[i];
            if (sv == null) { continue; }
            // An anomaly is hidden if it is consumed, or if the local civilization does not know
            // it and its object is inactive.
            if ((!Backend.Core.Client.GetLocalPlayerCivilization().knownAnomalies.Exists(t => t.ID == sv.AnomalyData.id)
               && !sv.gameObject.activeInHierarchy)
               || sv.AnomalyData.obj.consumed)
               continue; //Hide the anomaly

            Vector2 myPosOnSS = GetStar2DPos(sv.transform.position);
            // Entries are separated by "|", and there is none before the first.
            if (builder.Length > 0) builder.Append("|");
            builder.Append(StarPosToString(myPosOnSS.x, myPosOnSS.y));
         }

         this.CallSWFMethod("SetTreasurePosOnly", msg_type.alpha, builder.ToString(), Utils.SWFScaleY());
         return;
      }
   }

   Vector2 GetStar2DPos(Vector3 position)
   {
      var temp = GameStage.Ref.gameCamera.WorldToViewportPoint(position);

      // Same mapping as the fleet icons: the viewport centre lands on (960, 540) and y is flipped.
      return new Vector2(FLAWIDTH_HALF + (temp.x - 0.5f) * Screen.width, FLAHEIGHT_HALF + (0.5f - temp.y) * Screen.height);
   }
   
   private string StarPosToString(float x, float y)
   {
      string  finalString = x.ToString();
      finalString = finalString + ";" + y.ToString();
      return finalString;
   }
}
