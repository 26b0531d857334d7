/*
 * A diplomatic deal item offering some amount of one planetary resource, and it may appear only
 * once per deal. The generic parameter accessors read and write amount. Base unavailability
 * reasons gain an extra one when the owner has none of the resource available to trade. Similarity
 * with another item also requires the same resource key.
 */
using System.Collections.Generic;
using Backend.Core;
using Backend.Galaxy;

namespace Backend.Diplomacy
{
	[GameData]
	public class TradeableResourceExchange : DealItem
	{
		public PlanetaryResourceType resource;

		public int amount;

		public TradeableResourceExchange()
		{
			itemName = null;
			description = null;
			isUniqueInDeal = true;
		}

		/// <summary>
		/// Chains to the parameterless constructor so isUniqueInDeal is set first, then copies the
		/// resource's text keys and starts at an amount of 1.
		/// </summary>
		public TradeableResourceExchange(PlanetaryResourceType res) : this()
		{
			resource = res;
			itemName = res.name;
			description = res.description;
			amount = 1;
		}

		public override int GetParameter()
		{
			return amount;
		}

		public override void SetParameter(int parameter)
		{
			amount = parameter;
		}

		public override string GetParameterLegend()
		{
			return amount.ToString();
		}

		public override List<string> GetUnavailableReasons(Relationship relationship)
		{
			List<string> result = base.GetUnavailableReasons(relationship);
			// Any available count of zero or below adds the resource-unavailable reason to the
			// list from the base.
			bool noneAvailable = relationship.owner.GetAvailableTradeableResourceForTrading(resource) <= 0;
			if (noneAvailable)
			{
				result.Add(UNAVAILABLE_RESOURCE_NOT_AVAILABLE);
			}
			return result;
		}

		public override string ToString()
		{
			// Renders, for example, "<localized name> x3". Without a resource it renders "No
			// Resource x3".
			return ((resource != null) ? Localization.Get().GetText(resource.name) : "No Resource") + " x" + amount;
		}

		public override bool IsSimilar(DealItem obj)
		{
			// The resource keys are compared only after base.IsSimilar returns true.
			return base.IsSimilar(obj) && (obj as TradeableResourceExchange).resource.key == resource.key;
		}
	}
}
