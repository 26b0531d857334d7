/*
 * Declares an empty game-data plan that has only a parameterless constructor.
 */
using UnityEngine;
using Backend;
using Backend.Civilizations;
using Backend.Settlements;
using QiHe.Yaml.Grammar;

namespace AI
{
  [GameDataAttribute]
  public class DP_FosterVotes : Plan
  {

    public DP_FosterVotes() { }
  }
}
