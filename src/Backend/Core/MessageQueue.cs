using System;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;


namespace Backend.Core
{
	/// <summary>
	/// Index 0 is the head; the chunk methods take messages from the front.
	/// </summary>
	public class ClientFeedbackQueue
	{
		public List<MessageQueueable> messageQueue = new List<MessageQueueable>();


		public int Count
		{
			get { return messageQueue.Count; }
		}


		public void Push(MessageQueueable m)
		{
			messageQueue.Add(m);
		}


		public void InsertBeforeOwnTargets(MessageQueueable m)
		{
			// Does the given message depend on the current head of the queue, if so, skip it
			// and try the next position back etc.
			int pos = 0;
			// Walks back from the tail past messages sharing a target with m, and inserts after
			// the first one that shares none. With targets [{1},{2},{2}] and m {2}, m lands at
			// index 1. If all share one, or the queue is empty, m goes to the head.
			for (pos = messageQueue.Count - 1; pos >= 0; pos--)
			{
				if (!Depends(m, messageQueue[pos]))
					break;
			}
			messageQueue.Insert(pos + 1, m);
		}


		public void Insert(MessageQueueable m, int pos = 0)
		{
			// pos is clamped to [0, Count]; anything past the end appends.
			if (pos < 0)
			{
				pos = 0;
			}
			if (pos >= messageQueue.Count)
			{
				messageQueue.Add(m);
			}
			else
			{
				messageQueue.Insert(pos, m);
			}
		}


		public void Clear()
		{
			messageQueue.Clear();
		}


		public bool Contains(MessageQueueable queried)
		{
			return messageQueue.Contains(queried);
		}


		/// <summary>
		/// Returns last queued message of the given class, or null if none are present.
		/// </summary>
		public T FindLast<T>()
			where T : MessageQueueable
		{
			for (int i = messageQueue.Count - 1; i >= 0; i--)
			{
				if (messageQueue[i] is T)
				{
					return messageQueue[i] as T;
				}
			}

			return null;
		}


		/// <summary>
		/// Returns position of first blocking Message, -1 if not found.
		/// </summary>
		public int GetFirstBlocking()
		{
			for (int i = 0; i < messageQueue.Count; i++)
			{
				if (messageQueue[i].blocking)
				{
					return i;
				}
			}

			return -1;
		}


		/// <summary>
		/// Symmetric; a message with no targets never depends on anything.
		/// </summary>
		public bool Depends(MessageQueueable A, MessageQueueable B)
		{
			foreach(int a in A.targets)
			{
				foreach(int b in B.targets)
				{
					if (a == b)
					{
						return true;
					}
				}
			}
			
			return false;
		}


		MessageQueueable GetNext(int first = 0)
		{
			if (first >= messageQueue.Count)
			{
				return null;
			}

			// Only blocking belongs to the part to be executed separately.
			int after = GetFirstBlocking();
			if (after == -1) {
				return messageQueue[first];
			}

            MessageQueueable blk = messageQueue[after];

			// Look if the preceding part depends on it.
			for(int i=0; i<after; i++)
			{
				if (Depends(blk, messageQueue[first+i]))
                {
                    return messageQueue[first + i];
				}
			}

			// Return the blocking item as the latest one.
			return blk;
		}


		public void Pop(MessageQueueable m)
		{
			messageQueue.Remove(m);
		}


		bool HasDependency(List<MessageQueueable> list, MessageQueueable target)
		{
			foreach(MessageQueueable item in list)
			{
				if (Depends(item, target))
				{
					return true;
				}
			}

			return false;
		}


        public List<MessageQueueable> GetNextChunk()
		{
			List<MessageQueueable> chunk = new List<MessageQueueable>();

			MessageQueueable next;
			while ((next = GetNext()) != null)
			{
				// A chunk is either a run of independent non-blocking messages or a single
				// blocking or dependent message taken alone when nothing precedes it.
				if (next.blocking || HasDependency(chunk, next))
				{
					if (chunk.Count == 0)
					{
						chunk.Add(next);
						Pop(next);
					}
					break;							// the last one will be executed by WakeOnReceiveBegin()
														// or another WakeOn() as currentMessage
				}
				chunk.Add(next);
				Pop(next);
			}
			return chunk;
		}


		public List<MessageQueueable> GetNextParallelChunk(List<MessageQueueable> inProgress)
		{
			List<MessageQueueable> chunk = new List<MessageQueueable>();
			List<MessageQueueable> skipped = new List<MessageQueueable>();

			MessageQueueable next;
			int i = 0;
			// i only advances on a skip, because Pop shifts the next message into index i.
			while (i < messageQueue.Count && (next = messageQueue[i]) != null)
			{
				// Check for blocking messages.
				if (next.blocking)
				{
					// A blocking message starts only when nothing is in progress and the chunk is
					// empty; otherwise the scan stops at it.
					if (inProgress.Count == 0 && chunk.Count == 0)
					{
						chunk.Add(next);
						Pop(next);
					}
					break;							// the last one will be executed by WakeOnReceiveBegin()
					// or another WakeOn() as currentMessage
				}

				// Check for dependencies.
				if (HasDependency(chunk, next) || HasDependency(inProgress, next) || HasDependency(skipped, next))
				{
					skipped.Add(next);
					i++;
					continue;
				}

				chunk.Add(next);
				Pop(next);
			}

			return chunk;
		}
	}



	/// <summary>
	/// Any outgoing message to the player, such as alert, blocker popup etc.
	/// </summary>
	public class MessageQueueable : Message
	{
		public bool blocking;
		/// <summary>
		/// Messages whose target lists share any value are ordered relative to each other by the
		/// queue.
		/// </summary>
		public List<int> targets = new List<int>();


		public string sourceStackTrace = string.Empty;
		/// <summary>
		/// Once the game is proceeded by players, any messages that arrives for simulation should be shown to the users.
		/// If there are multiple partially or fully competing messages to show, the priority of the player facing message
		/// matters.
		/// </summary>
		public int postTurnShowPriority = 5000;


		/// <summary>
		/// Set this to false on any MessageQueueable when it should only be visible to the client
		/// whose graphcontext is at the moment of sending, for example BlockerPopup.
		///
		/// If the GraphContext is something like MapSurfaceContext, prefer IsClientRelevant(),
		/// to prevent accessing map surface elements on the server if in headless mode.
		/// </summary>
		public bool showOnlyWhenPlayerTurn = false;


		public MessageQueueable(bool blocking = false)
		{
			this.blocking = blocking;
		}


		public override string ToString()
		{
			return identifier;
		}


		public virtual bool IsClientRelevant() { return true; }
	}
}
