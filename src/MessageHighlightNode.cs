/*
 * Queueable message that only carries the navigation node passed to its constructor.
 */
using Backend.Galaxy;
using Backend.Core;
public class MessageHighlightNode : MessageQueueable
{
    public NavigationNode focusedNode;

    public MessageHighlightNode(NavigationNode node): base(false)
    {
        this.focusedNode = node;
    }
}
