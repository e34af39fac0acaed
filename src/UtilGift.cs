/*
 * Checks whether a string is a gift card number by matching a pattern.
 */
using System.Text.RegularExpressions;
using Pos.Shared;

public static class UtilGift
{
	public const string RegExGiftCard = "^((208[0-9]{8})|(1[789][0-9]{6}))$";

	public static bool IsGiftCard(string input)
	{
		// The regex comes from DatabaseInterface.GiftCardPattern, not RegExGiftCard, and is built
		// again on every call; a null input makes IsMatch throw.
		var regex = new Regex(DatabaseInterface.GiftCardPattern, RegexOptions.IgnoreCase);
		return regex.IsMatch(input);
	}
}
