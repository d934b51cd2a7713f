/*
 * Checks which control numbers pass validation, with 1 and 511 as the accepted bounds.
 */
using MiniReader.Helpers;
using Xunit;

namespace MiniReader.Tests
{
	public class ValidationHelperTests
	{
		[Fact]
		public void ControlNumbersAreAcceptedFrom1To511Only()
		{
			Assert.True(ValidationHelper.ContainsOnlyValidControlNumbers(new[] { "1", "31", "511" }));
			Assert.False(ValidationHelper.ContainsOnlyValidControlNumbers(new[] { "31", "512" }));
			// Zero, text with letters and null are each rejected, and 512 fails the whole list.
			Assert.False(ValidationHelper.IsValidControlNumber("0"));
			Assert.False(ValidationHelper.IsValidControlNumber("3a"));
			Assert.False(ValidationHelper.IsValidControlNumber(null));
		}
	}
}
