/*
 * Converts between the Subscription enum and the subscription strings of roster items. An unknown
 * string maps to None, and an unknown enum value maps to an empty string.
 */
namespace renvevio.JabberLib.Enumerations
{
	static class SubscriptionConverter
	{
        public static string SubscriptionToString(Subscription subscription)
		{
			switch (subscription)
			{
				case Subscription.Both:
					return "both";
				case Subscription.From:
					return "from";
				case Subscription.None:
					return "none";
				case Subscription.To:
					return "to";
                default:
                    return "";
			}
		}

		public static Subscription StringToSubscription(string subscription)
		{
            switch (subscription)
            {
                case "both":
                    return Subscription.Both;
                case "from":
                    return Subscription.From;
                case "to":
                    return Subscription.To;
                case "none":
                // A null string also lands here, so a missing attribute reads as None.
                default:
                    return Subscription.None;
            }
		}
	}
}
