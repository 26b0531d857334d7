/*
 * Buffers add, remove and refresh requests for elements of type T in four lists and replays them
 * to one Listener in batches when Flush runs. Add, Remove and ForceRefresh move an element between
 * toAdd, changed, notChanged and toRemove, checking the lists first so that an element sits in at
 * most one of them. Flush drops elements the listener reports invalid, then sends removals,
 * refreshes settled elements, refreshes changed ones and finally sends additions, leaving every
 * surviving element in notChanged. SetListener has to come before Flush, which otherwise only logs
 * a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ABMManager<T>
{
	public IEnumerable<T> Elements
	{
		get
		{
			// Elements queued for removal are left out; the order is changed, then settled, then
			// pending additions.
			return Enumerable.Concat<T>(Enumerable.Concat<T>(this.changed, this.notChanged), this.toAdd);
		}
	}

	/// <summary>
	/// Does not look in toRemove, so an element removed since the last Flush reports false.
	/// </summary>
	public bool Contains(T toFind)
	{
		if (this.toAdd.Contains(toFind))
		{
			return true;
		}
		if (this.changed.Contains(toFind))
		{
			return true;
		}
		if (this.notChanged.Contains(toFind))
		{
			return true;
		}
		return false;
	}

	public void SetListener(ABMManager<T>.Listener newListener)
	{
		this.listener = newListener;
	}

	/// <summary>
	/// Settled elements alone do not count; any pending add, refresh or removal does.
	/// </summary>
	public bool IsDirty()
	{
		return this.changed.Count > 0 || this.toAdd.Count > 0 || this.toRemove.Count > 0;
	}

	/// <summary>
	/// Every tracked element is queued for removal, and pending additions are dropped with no
	/// callback because the listener never received them; the removal callback then fires at once
	/// instead of waiting for Flush.
	/// </summary>
	public void Cleanup()
	{
		this.toRemove.AddRange(this.changed);
		this.toRemove.AddRange(this.notChanged);
		this.toAdd.Clear();
		this.changed.Clear();
		this.notChanged.Clear();
		this.InternalDoRemoveElements();
	}

	public void Add(T elementToAdd)
	{
		// A null element only logs a warning and is still queued.
		if (elementToAdd == null)
		{
			Debug.LogWarning("Trying to add a null element.");
		}
		// Re-adding an element whose removal is still pending cancels the removal and marks it
		// changed, so the listener refreshes its existing object instead of creating a second one.
		if (this.toRemove.Contains(elementToAdd))
		{
			this.toRemove.Remove(elementToAdd);
			this.changed.Add(elementToAdd);
		}
		else
		{
			if (this.changed.Contains(elementToAdd))
			{
				return;
			}
			if (this.notChanged.Contains(elementToAdd))
			{
				this.changed.Add(elementToAdd);
				this.notChanged.Remove(elementToAdd);
			}
			else
			{
				if (this.toAdd.Contains(elementToAdd))
				{
					return;
				}
				this.toAdd.Add(elementToAdd);
			}
		}
	}

	public void Remove(T elementToRemove)
	{
		// A pending addition is just forgotten, so the listener never hears of it; an element in
		// no list is ignored.
		if (this.toAdd.Contains(elementToRemove))
		{
			this.toAdd.Remove(elementToRemove);
		}
		else if (this.changed.Contains(elementToRemove))
		{
			this.changed.Remove(elementToRemove);
			this.toRemove.Add(elementToRemove);
		}
		else if (this.notChanged.Contains(elementToRemove))
		{
			this.notChanged.Remove(elementToRemove);
			this.toRemove.Add(elementToRemove);
		}
		else
		{
			if (this.toRemove.Contains(elementToRemove))
			{
				return;
			}
		}
	}

	/// <summary>
	/// Unlike Add, this never revives an element waiting for removal, and an element in no list is
	/// queued as a new addition.
	/// </summary>
	public void ForceRefresh(T icon)
	{
		if (this.toAdd.Contains(icon))
		{
			return;
		}
		if (this.changed.Contains(icon))
		{
			return;
		}
		if (this.notChanged.Contains(icon))
		{
			this.changed.Add(icon);
			this.notChanged.Remove(icon);
		}
		else
		{
			if (this.toRemove.Contains(icon))
			{
				return;
			}
			this.toAdd.Add(icon);
		}
	}

	public void ForceRefreshAll()
	{
		foreach (T item in this.notChanged)
		{
			this.changed.Add(item);
		}
		this.notChanged.Clear();
	}

	public void Flush()
	{
		if (this.listener == null)
		{
			Debug.LogWarning("We need someone to notify our changes. Unable to continue.");
			return;
		}
		// Example: with A settled, B changed and C pending, the listener gets a settled refresh of
		// [A], a changed refresh of [B], an add of [C], then a settled refresh of [A, B, C] from
		// InternalDoAddElements.
		this.ValidateArrays();
		this.InternalDoRemoveElements();
		this.InternalDoRefreshNotChangedElements();
		this.InternalDoRefreshChangedElements();
		this.InternalDoAddElements();
	}

	/// <summary>
	/// Invalid pending additions are simply dropped, while invalid settled or changed elements move
	/// to toRemove so that the removal step after this tells the listener.
	/// </summary>
	private void ValidateArrays()
	{
		List<T> invalidElements = new List<T>();
		foreach (T element in this.toAdd)
		{
			if (!this.listener.IsValid(element))
			{
				invalidElements.Add(element);
			}
		}
		if (invalidElements.Count > 0)
		{
			string addMessage = string.Concat(new object[]
			{
				"ABMManager(",
				this.listener.ABMDebugName(),
				"): Invalid elements to add. Removing ",
				invalidElements.Count,
				" elements. "
			});
			foreach (T invalidElement in invalidElements)
			{
				addMessage = addMessage + "\n    " + invalidElement.ToString();
				this.toAdd.Remove(invalidElement);
			}
			invalidElements.Clear();
			Debug.LogWarning(addMessage);
		}
		foreach (T element in this.notChanged)
		{
			if (!this.listener.IsValid(element))
			{
				invalidElements.Add(element);
			}
		}
		if (invalidElements.Count > 0)
		{
			string notChangedMessage = string.Concat(new object[]
			{
				"ABMManager(",
				this.listener.ABMDebugName(),
				"): Invalid NotChanged elements. Removing ",
				invalidElements.Count,
				" elements. "
			});
			foreach (T invalidElement in invalidElements)
			{
				notChangedMessage = notChangedMessage + "\n    " + invalidElement.ToString();
				this.notChanged.Remove(invalidElement);
			}
			this.toRemove.AddRange(invalidElements);
			invalidElements.Clear();
		}
		foreach (T element in this.changed)
		{
			if (!this.listener.IsValid(element))
			{
				invalidElements.Add(element);
			}
		}
		if (invalidElements.Count > 0)
		{
			string changedMessage = string.Concat(new object[]
			{
				"ABMManager(",
				this.listener.ABMDebugName(),
				"): Invalid Changed elements. Removing ",
				invalidElements.Count,
				" elements. "
			});
			foreach (T invalidElement in invalidElements)
			{
				changedMessage = changedMessage + "\n    " + invalidElement.ToString();
				this.changed.Remove(invalidElement);
			}
			this.toRemove.AddRange(invalidElements);
			Debug.LogWarning(changedMessage);
		}
	}

	private void InternalDoAddElements()
	{
		if (this.toAdd.Count == 0)
		{
			return;
		}
		// The listener receives the live list, which is cleared at the end of this method.
		this.listener.DoAddABMElements(this.toAdd);
		this.notChanged.AddRange(this.toAdd);
		if (this.toAdd.Count > 0)
		{
			this.InternalDoRefreshNotChangedElements();
		}
		this.toAdd.Clear();
	}

	private void InternalDoRemoveElements()
	{
		if (this.toRemove.Count == 0)
		{
			return;
		}
		this.listener.DoRemoveABMElements(this.toRemove);
		this.toRemove.Clear();
	}

	private void InternalDoRefreshChangedElements()
	{
		if (this.changed.Count == 0)
		{
			return;
		}
		this.listener.DoRefreshChangedABMElements(this.changed);
		this.notChanged.AddRange(this.changed);
		this.changed.Clear();
	}

	private void InternalDoRefreshNotChangedElements()
	{
		if (this.notChanged.Count == 0)
		{
			return;
		}
		this.listener.DoRefreshNotChangedABMElements(this.notChanged);
	}

	private ABMManager<T>.Listener listener;

	private List<T> toAdd = new List<T>();

	private List<T> toRemove = new List<T>();

	private List<T> changed = new List<T>();

	private List<T> notChanged = new List<T>();

	/// <summary>
	/// Callbacks receive whole batches; IsValid filters elements at the start of each Flush and
	/// ABMDebugName tags the warnings.
	/// </summary>
	public interface Listener
	{
		bool IsValid(T element);

		void DoAddABMElements(List<T> elementsToAdd);

		void DoRemoveABMElements(List<T> elementsToRemove);

		void DoRefreshNotChangedABMElements(List<T> elementsToRefresh);

		void DoRefreshChangedABMElements(List<T> elementsToRefresh);

		string ABMDebugName();
	}
}
