/*
 * Carries a node's name, read when the message is built, as a node-change message.
 */
using Backend;
using Backend.Galaxy;
using Backend.Fleets;

public class MessageOnStarRenamed : MessageOnNodeChanged {
	public string name;

	public MessageOnStarRenamed(NavigationNode node) : base(node) {
		name = node.Name;
	}
}
