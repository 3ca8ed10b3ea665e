/*
 * Drives one ClassCalendar through a timed script: Start, three sends to itself, a listing that
 * finds the message to answer, the reply, a second listing, then Close. Fixed sleeps stand in for
 * events, so a slow server leaves the listings short.
 */
namespace King.Example
{
	using System;
	using System.Threading;

	// Usage: Example.exe SERVER ID NAME. Sends three messages to ID itself and replies to the one that asks for it.
	public class Example
	{
		public static void Main(string[] args)
		{
			string UMID = args[1];
			// The constructor takes name, ID and server, the reverse of the command line's order.
			ClassCalendar Calendar = new ClassCalendar(args[2], UMID, args[0]);
			Calendar.Start();

			Thread.Sleep(6000);
			Console.WriteLine("online: " + string.Join(", ", Calendar.UserOnLine.ToArray()));

			Console.WriteLine("instant message: " + Calendar.SetMsgData(2, "memo", "hello", UMID, 0));
			Console.WriteLine("asks for a reply: " + Calendar.SetMsgData(4, "lunch", "at noon?", UMID, 0));
			// Booked 3 seconds ahead, so the 5-second sleep below should outlast it.
			Console.WriteLine("booked message: " + Calendar.SetMsgData("meeting", "room 3", UMID, DateTime.Now.AddSeconds(3), 0));

			Thread.Sleep(5000);
			// Null when no "40" message has arrived, which the tests expect SetMsgData to refuse
			// with -1.
			string Reply = PrintMsgs(Calendar);
			Console.WriteLine("reply: " + Calendar.SetMsgData(ref Reply));

			Thread.Sleep(1000);
			PrintMsgs(Calendar);
			Calendar.Close();
		}

		private static string PrintMsgs(ClassCalendar Calendar)
		{
			string AsksForReply = null;
			lock (Calendar.MsgDeatil.SyncRoot)
			{
				Console.WriteLine(Calendar.MsgDeatil.Count + " messages:");
				foreach (ClassCalendar.MsgStruct Msg in Calendar.MsgDeatil)
				{
					Console.WriteLine("  " + Msg.MsgType + " from " + Msg.SendEmpName + " (" + Msg.SendEmpId + ") [" + Msg.MsgTag + "] " + Msg.MsgText + ", " + Msg.SendTime);
					if (Msg.MsgType == "40")
						AsksForReply = Msg.Msgstr;
				}
			}
			return AsksForReply;
		}
	}
}
