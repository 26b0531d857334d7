/*
 * Node type whose Update and Draw only defer to DUIObject.
 */
using UnityEngine;
namespace DUI{
	public class DUINode : DUIObject {
		public override void Update()
		{
			base.Update ();
		}
		
		public override void Draw()
		{
			base.Draw ();
		}
	}
}
