/*
 * Checks, on a client that is never started, the arguments each SetMsgData overload refuses with
 * -1: empty text or recipients, kind 3 through the first overload, final argument 2, and an empty
 * or null reply string.
 */
namespace King.Tests
{
	using System;
	using Xunit;

	public class SetMsgDataTests
	{
		[Fact]
		public void EachOverloadRefusesWhatItCannotSend()
		{
			ClassCalendar Calendar = new ClassCalendar("Ann", "1", "::1");
			string Empty = "";
			string Null = null;

			Assert.Equal(-1, Calendar.SetMsgData(2, "tag", "", "1", 0));
			Assert.Equal(-1, Calendar.SetMsgData(2, "tag", "text", "", 0));
			Assert.Equal(-1, Calendar.SetMsgData(3, "tag", "text", "1", 0));
			Assert.Equal(-1, Calendar.SetMsgData(4, "tag", "text", "1", 2));

			Assert.Equal(-1, Calendar.SetMsgData("tag", "", "1", DateTime.Now, 0));
			Assert.Equal(-1, Calendar.SetMsgData("tag", "text", "1", DateTime.Now, 2));

			Assert.Equal(-1, Calendar.SetMsgData(ref Empty));
			Assert.Equal(-1, Calendar.SetMsgData(ref Null));
		}
	}
}
