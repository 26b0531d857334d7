/// <summary>
/// Message named MessageCameraTransitionEnded that carries the object the camera ended up focused
/// on, passing null as the base's second argument.
/// </summary>
public class MessageCameraTransitionEnded : Message {

	public Backend.Core.ObjectBase focusedObject;

	public MessageCameraTransitionEnded(Backend.Core.ObjectBase focusedObject) : base ("MessageCameraTransitionEnded", null) {
		this.focusedObject = focusedObject;
	}
}
