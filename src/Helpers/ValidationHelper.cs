/*
 * Validates control numbers given as strings; a valid number parses as an integer from 1 to 511
 * inclusive.
 */
namespace MiniReader.Helpers
{
	internal static class ValidationHelper
	{
		private const int MINIMUM_ALLOWED_CONTROL_NUMBER = 1;
		private const int MAXIMUM_ALLOWED_CONTROL_NUMBER = 511;
        
		/// <summary>
		/// An empty array is valid; the first invalid entry stops the check.
		/// </summary>
		public static bool ContainsOnlyValidControlNumbers(string[] controlNumbers)
		{
			foreach (var controlNumber in controlNumbers)
			{
				if (!IsValidControlNumber(controlNumber))
				{
					return false;
				}
			}

			return true;
		}

		public static bool IsValidControlNumber(string controlNumber)
		{
			// "0" and "512" fail, "511" passes, and non-numeric text fails the parse.
			if (int.TryParse(controlNumber, out var controlNumberInt) && 
				(controlNumberInt >= MINIMUM_ALLOWED_CONTROL_NUMBER && controlNumberInt <= MAXIMUM_ALLOWED_CONTROL_NUMBER))
			{
				return true;
			}
			
         return false;
		}
	}
}
