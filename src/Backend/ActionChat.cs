/*
 * Game action of type Chat that carries a message string and an alliedOnly flag, which defaults to
 * false.
 */
namespace Backend
{
	namespace Core
	{
		[GameDataAttribute]
		public class ActionChat : GameAction
		{
			public string message;
			public bool alliedOnly;

			public ActionChat()
			{
			}

			public ActionChat(string message, bool alliedOnly = false)
				: base (ActionType.Chat, 0)
			{
				this.message = message;
				this.alliedOnly = alliedOnly;
			}
		}
	}
}
