/*
 * Holds a [min, max] weight range for each item, stored as {min, span}. RollDistribution draws one
 * weight per item inside its range and normalizes the weights to shares. It then splits a slot
 * count by flooring each share and handing the leftover slots to the largest fractional
 * remainders, so the counts add up to the slot count.
 */
using System.Collections.Generic;
using System;
using System.Linq;

public class RangeRoulette
{
	/// <summary>
	/// Chances lie from 0 to 1.
	/// </summary>
	public List<float[]> chances;
	public List<string> items;

	public RangeRoulette(Dictionary<string, float[]> chancePerItem)
	{
		BuildFromDictionary(chancePerItem);
	}

	private void BuildFromDictionary(Dictionary<string, float[]> chancePerItem)
	{
		// Items follow the dictionary's key order, and chances stays index-aligned with them.
		items = chancePerItem.Keys.ToList();
		chances = new List<float[]>(chancePerItem.Count);
		for (int i = 0; i < items.Count; i++)
			chances.Add(new float[2] { chancePerItem[items[i]][0], chancePerItem[items[i]][1] - chancePerItem[items[i]][0] });
	}

	public Dictionary<string, float[]> GetRouletteData()
	{
		// Returns the stored {min, span} arrays themselves, not [min, max] pairs.
		Dictionary<string, float[]> rouletteData = new Dictionary<string, float[]>(items.Count);
		for (int i = 0; i < items.Count; i++)
			rouletteData.Add(items[i], chances[i]);

		return rouletteData;
	}

	public Dictionary<string, int> RollDistribution(GameRandom rng, int slots)
	{
		var entries = new Dictionary<string, int>(items.Count);
		var chanNorm = new List<float>(chances.Count);
		float sum = 0;
		for (int i = 0; i < chances.Count; i++)
		{
			chanNorm.Add(chances[i][0] + rng.NextFloat()*chances[i][1]);
			sum += chanNorm[i];
		}
		// If every drawn weight is 0, sum is 0 and the shares become NaN.
		for (int i = 0; i < chances.Count; i++)
			chanNorm[i] /= sum;
			

		int distributionSum = 0;
		for (int i = 0; i < items.Count; i++)
		{
			entries.Add(items[i], (int)Math.Floor(slots * chanNorm[i]));
			// Keeps the fractional remainder of the scaled share.
			chanNorm[i] = slots * chanNorm[i] - entries[items[i]];
			
			distributionSum += entries[items[i]];
		}

		// With slots 5 and shares 0.5, 0.3 and 0.2, the floors are 2, 1 and 1. The one leftover
		// slot goes to remainder 0.5, giving 3, 1 and 1.
		for (int i = 0; i < slots - distributionSum; i++)
		{
			int index = chanNorm.IndexOf(chanNorm.Max());
			entries[items[index]] += 1;
			// Zeroing stops the same item from taking two leftover slots. On ties, IndexOf picks
			// the earliest item.
			chanNorm[index] = 0;
		}

		return entries;
	}
    
    internal void RemoveItem(string v) {
        var index = items.IndexOf(v);
        // An unknown name gives index -1, and RemoveAt then throws ArgumentOutOfRangeException.
        items.RemoveAt(index);
        chances.RemoveAt(index);

        // Rebuilds from {base, span} data converted back to [min, max]; the stored spans
        // stay the same.
        BuildFromDictionary(GetRouletteData().ToDictionary(p => p.Key, p => new float[2] { p.Value[0], p.Value[0] + p.Value[1] }));
    }

    
}
