/*
 * Checks a text edit against a 20-character limit that ignores CRLF pairs.
 */
namespace Brireria.UI.Program.Helper
{
	public static class TextLengthVerificationHelper
	{
		private const int InputMaxLength = 20;

		public static bool VerifyTextLength(string oldText, string newText, out int newTextLength)
		{
			// Only "\r\n" pairs are stripped; a lone "\n" or "\r" still counts.
			int oldTextCount = oldText.Replace("\r\n", "").Length;
			string newTextReplaceRn = newText.Replace("\r\n", "");
			newTextLength = newTextReplaceRn.Length;
			if (newTextLength > InputMaxLength)
			{
				return false;
			}
			// Once the old text is at the limit, any lengthening edit fails: old 20 chars plus
			// "\r\n" strips to 20 but raw length grows 20→22.
			if (oldTextCount >= InputMaxLength && newText.Length > oldText.Length)
			{
				return false;
			}
			return true;
		}
	}
}
