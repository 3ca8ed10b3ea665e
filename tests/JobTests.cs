/*
 * Runs the client against CalendarServer, started once on loopback by the static constructor, with
 * a shared sender Bob and a fresh receiver Ann per test. Delivery passes through the server's
 * queue on other threads, so checks poll Ann's lists with WaitFor instead of reading them right
 * after a send.
 */
namespace King.Tests
{
	using System;
	using System.Net;
	using System.Threading;
	using King.Stubs;
	using Xunit;

	// One client can listen on port 5208 at a time, so these run one after another in one class,
	// against the stand-in server on ::1; each test starts its own user, Ann, and closes her.
	public class JobTests : IDisposable
	{
		/// <summary>
		/// Incremented before use, so successive tests get Ann IDs 11, 12 and so on, and messages
		/// still queued for an earlier Ann go to another ID.
		/// </summary>
		private static int nNextId = 10;
		private static ClassCalendar Bob = new ClassCalendar("Bob", "2", "::1");
		private ClassCalendar Ann;
		private string AnnId;

		static JobTests()
		{
			Thread ServerThread = new Thread(new CalendarServer(IPAddress.IPv6Loopback).Run);
			ServerThread.IsBackground = true;
			ServerThread.Start();
		}

		public JobTests()
		{
			AnnId = (++nNextId).ToString();
			Ann = new ClassCalendar("Ann", AnnId, "::1");
			Ann.Start();
		}

		public void Dispose()
		{
			Ann.Close();
		}

		private static bool WaitFor(Func<bool> Condition)
		{
			// Gives up after 20 seconds and returns false, so the caller's Assert.True fails
			// instead of hanging.
			DateTime Deadline = DateTime.Now.AddSeconds(20);
			while (!Condition())
			{
				if (DateTime.Now > Deadline)
					return false;
				Thread.Sleep(100);
			}
			return true;
		}

		private ClassCalendar.MsgStruct WaitForOneMsg()
		{
			// Needs exactly one message; a second arrival keeps the count off 1 until the
			// deadline.
			Assert.True(WaitFor(() => Ann.MsgDeatil.Count == 1));
			return (ClassCalendar.MsgStruct)Ann.MsgDeatil[0];
		}

		[Fact]
		public void GoesOnline()
		{
			Assert.True(WaitFor(() => Ann.UserOnLine.Contains(AnnId)));

			// The list is rebuilt every 5 seconds; under its SyncRoot it stays whole while it is read.
			lock (Ann.UserOnLine.SyncRoot)
			{
				// Sleeping 6 seconds per entry holds the lock past a 5-second rebuild, so
				// finishing the loop shows the rebuild waited.
				foreach (string EmpId in Ann.UserOnLine)
					Thread.Sleep(6000);
			}
		}

		[Fact]
		public void ReceivesAnInstantMessage()
		{
			// Text holding '|', the separator the server splits fields on, is refused.
			Assert.Equal(-1, Bob.SetMsgData(2, "memo", "a|b", AnnId, 1));
			Assert.Equal(0, Bob.SetMsgData(2, "memo", "hello", AnnId, 1));

			ClassCalendar.MsgStruct Msg = WaitForOneMsg();
			// Kind 2 with final argument 1 gives "21", as "40" and "31" below match theirs.
			Assert.Equal("21", Msg.MsgType);
			Assert.Equal("2", Msg.SendEmpId);
			Assert.Equal("Bob", Msg.SendEmpName);
			Assert.Equal("memo", Msg.MsgTag);
			Assert.Equal("hello", Msg.MsgText);
		}

		[Fact]
		public void RepliesToAMessageThatAsksForAReply()
		{
			Assert.Equal(0, Bob.SetMsgData(4, "lunch", "at noon?", AnnId, 0));

			ClassCalendar.MsgStruct Msg = WaitForOneMsg();
			Assert.Equal("40", Msg.MsgType);
			Assert.Equal("at noon?", Msg.MsgText);

			string Reply = Msg.Msgstr;
			Assert.Equal(0, Ann.SetMsgData(ref Reply));
			Assert.True(WaitFor(() => Ann.MsgDeatil.Count == 0));
		}

		[Fact]
		public void ReceivesABookedMessageAtItsTime()
		{
			// Parsing its own ToString() drops fractions of a second, so BookingTime equals the
			// time once sent as text.
			DateTime BookingTime = DateTime.Parse(DateTime.Now.AddSeconds(9).ToString());
			Assert.Equal(-1, Bob.SetMsgData("meet|ing", "room 3", AnnId, BookingTime, 1));
			Assert.Equal(0, Bob.SetMsgData("meeting", "room 3", AnnId, BookingTime, 1));

			Assert.True(WaitFor(() => Ann.UserOnLine.Contains(AnnId)));
			Thread.Sleep(500);
			// Half a second after login the booking is still ahead, so the empty list shows it is
			// held back.
			Assert.True(DateTime.Now < BookingTime);
			Assert.Empty(Ann.MsgDeatil);

			ClassCalendar.MsgStruct Msg = WaitForOneMsg();
			Assert.True(DateTime.Now >= BookingTime);
			Assert.Equal("31", Msg.MsgType);
			Assert.Equal("room 3", Msg.MsgText);
		}

		[Fact]
		public void LogsOff()
		{
			Assert.Equal(0, Bob.SetMsgData(2, "memo", "bye", AnnId, 0));
			WaitForOneMsg();

			ClassCalendar Closed = Ann;
			Closed.Close();
			Assert.Empty(Closed.UserOnLine);
			Assert.Empty(Closed.MsgDeatil);
			Assert.Equal(-1, Closed.SetMsgData(2, "memo", "text", "2", 0));

			// Replacing Ann lets Dispose close the new client; AnnId missing from its list shows
			// the server dropped her at logoff.
			Ann = new ClassCalendar("Cid", "3", "::1");
			Ann.Start();
			Assert.True(WaitFor(() => Ann.UserOnLine.Contains("3")));
			Assert.False(Ann.UserOnLine.Contains(AnnId));
		}
	}
}
