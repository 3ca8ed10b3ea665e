// Stand-in for the message server that King's ClassCalendar talks to, which this repository lacks.
// It keeps who is online, queues each message for its recipients and delivers it on port 5208
// when its time has come and its recipient is online. Start: CalendarServer.exe ADDRESS
namespace King.Stubs
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;

	public class CalendarServer
	{
		private const int nPort = 5208;
		private Hashtable hashOnLine = new Hashtable();
		private ArrayList arrQueue = new ArrayList();
		private TcpListener tcpl;

		private class QueuedMsg
		{
			public string EmpId;
			public string Msg;
			public DateTime DueTime;
		}

		public static void Main(string[] args)
		{
			new CalendarServer(IPAddress.Parse(args[0])).Run();
		}

		public CalendarServer(IPAddress Address)
		{
			tcpl = new TcpListener(Address, nPort);
			tcpl.Start();
		}

		public void Run()
		{
			Thread DeliverThread = new Thread(new ThreadStart(Deliver));
			DeliverThread.IsBackground = true;
			DeliverThread.Start();

			while (true)
			{
				TcpClient tcpc = tcpl.AcceptTcpClient();
				StreamReader strReader = new StreamReader(tcpc.GetStream());
				string szMessage = strReader.ReadToEnd();
				tcpc.Close();

				Console.WriteLine("received: " + szMessage);
				lock (this)
				{
					Receive(szMessage);
				}
			}
		}

		#region Receiving

		private void Receive(string Msg)
		{
			string[] retStr = Msg.Split('|');
			string Now = DateTime.Now.ToString();

			switch (retStr[0][0])
			{
				case '1':
				{
					hashOnLine[retStr[2]] = retStr[1];
					string OnLine = "6|";
					foreach (string EmpId in hashOnLine.Keys)
						OnLine += EmpId + ",";
					Send(retStr[1], OnLine);
					break;
				}
				case '5':
					hashOnLine.Remove(retStr[1]);
					break;
				case '2':
					Queue(retStr[5], string.Join("|", retStr, 0, 5) + "|" + retStr[6] + "|" + Now, DateTime.Now);
					break;
				case '3':
					Queue(retStr[5], string.Join("|", retStr, 0, 5) + "|" + retStr[6] + "|" + retStr[7], DateTime.Parse(retStr[7]));
					break;
				case '4':
				{
					if (retStr[1] == "1")
						Queue(retStr[6], Msg + "|" + Now, DateTime.Now);
					else
					{
						Console.WriteLine(retStr[9] + " " + retStr[10] + " replied to " + retStr[7]);
						Queue(retStr[9], retStr[0] + "|2|" + retStr[7], DateTime.Now);
					}
					break;
				}
			}
		}

		private void Queue(string InceptList, string Msg, DateTime DueTime)
		{
			foreach (string EmpId in InceptList.Split(','))
			{
				if (EmpId == "")
					continue;

				QueuedMsg MyMsg = new QueuedMsg();
				MyMsg.EmpId = EmpId;
				MyMsg.Msg = Msg;
				MyMsg.DueTime = DueTime;
				arrQueue.Add(MyMsg);
			}
		}

		#endregion
		#region Sending

		private void Deliver()
		{
			while (true)
			{
				Thread.Sleep(200);
				lock (this)
				{
					foreach (QueuedMsg MyMsg in arrQueue.ToArray())
					{
						string Computer = (string)hashOnLine[MyMsg.EmpId];
						if (MyMsg.DueTime <= DateTime.Now && Computer != null && Send(Computer, MyMsg.Msg))
							arrQueue.Remove(MyMsg);
					}
				}
			}
		}

		private bool Send(string Computer, string Msg)
		{
			try
			{
				TcpClient tcpc = new TcpClient(Computer, nPort);
				StreamWriter strWriter = new StreamWriter(tcpc.GetStream());
				strWriter.Write(Msg);
				strWriter.Close();
				tcpc.Close();
			}
			catch
			{
				return false;
			}
			return true;
		}

		#endregion
	}
}
