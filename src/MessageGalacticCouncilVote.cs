/*
 * Payload-free message whose type alone signals a galactic council vote.
 */
using UnityEngine;

public class MessageGalacticCouncilVote : Message
{
    public MessageGalacticCouncilVote()
    {
    }
}
