/*
 * Builds a queueable message that reports a change at a navigation node and addresses it to that
 * node and to any fleets involved. Both constructors throw when the node is null, put the node's
 * ID first in the inherited targets list and then add the IDs of the fleets given. The node is
 * kept for NodeChanged and ToString.
 */
using System;
using System.Collections.Generic;

namespace Backend
{
    public class MessageOnNodeChanged : Backend.Core.MessageQueueable
    {
        protected Backend.Galaxy.NavigationNode node;

        /// <summary>
        /// The optional fleet is added as a second target only when one is passed, so a call with
        /// just the node gets exactly one target.
        /// </summary>
        public MessageOnNodeChanged(Backend.Galaxy.NavigationNode node, Backend.Fleets.Fleet visiter = null)
            : base(false)
        {
            if (node == null)
            {
                throw new InvalidOperationException("node is null");
            }

            this.node = node;
            this.targets.Add(node.ID);

            if (visiter != null)
            {
                this.targets.Add(visiter.ID);
            }
        }

        /// <summary>
        /// A null list throws, but null entries inside it are skipped, so a list of three fleets
        /// with one null adds two fleet IDs after the node ID.
        /// </summary>
        public MessageOnNodeChanged(Backend.Galaxy.NavigationNode node, List<Backend.Fleets.Fleet> involvedFleets)
            : base(false)
        {
            if (node == null)
            {
                throw new InvalidOperationException("node is null");
            }

            if (involvedFleets == null)
            {
                throw new InvalidOperationException("involvedFleets is null");
            }

            this.node = node;
            this.targets.Add(node.ID);

            for (int i = 0; i < involvedFleets.Count; ++i)
            {
                if (involvedFleets[i] != null)
                {
                    this.targets.Add(involvedFleets[i].ID);    
                }
            }
        }

        public Backend.Galaxy.NavigationNode NodeChanged
        {
            get
            {
                return node;
            }
        }

        /// <summary>
        /// Always reports relevance to the client, whatever the node or targets.
        /// </summary>
        public override bool IsClientRelevant()
        {
            return true;
        }

        public override string ToString()
        {
            return base.ToString() + " at " + this.node.ToString();
        }
    }
}
