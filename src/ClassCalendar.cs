/*
 * Runs a messaging client with two background threads. One thread accepts TCP connections on a
 * fixed port and parses each connection's full text as a pipe-delimited message. The other thread
 * re-sends a registration message to the named server every five seconds. Parsed messages go into
 * one synchronized list, and online user entries replace the contents of a second list; callers
 * read both lists through properties. The public SetMsgData overloads build outgoing strings and
 * pass them to Send, which opens a new connection for each message. Start begins both threads, and
 * Close sends a sign-off, clears state and stops them.
 */
namespace King
{
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;


	public class ClassCalendar
	{
		/// <summary>
		/// The same port is used for the local listener and for outgoing connections to the server.
		/// </summary>
		private const int nPort = 5208;
		private TcpListener tcpl = null;
		/// <summary>
		/// Loop flag for Listen. It is set only after the listener starts, and MyDispose clears it
		/// after stopping the listener.
		/// </summary>
		private bool bListenerStarted = false;
		private Thread ServerThread = null;
		private Thread ServerRegMsg = null;
		private string strUserName = "";
		private string strUserId = "";
		private string strUserComputer = "";
		private string strServerName = "";
		/// <summary>
		/// Holds received messages as boxed MsgStruct values. The listener thread writes to it
		/// while callers read it, hence the synchronized wrapper.
		/// </summary>
		private System.Collections.ArrayList arrMsg = System.Collections.ArrayList.Synchronized(new System.Collections.ArrayList());
		private System.Collections.ArrayList arrOnLine = System.Collections.ArrayList.Synchronized(new System.Collections.ArrayList());

		public struct MsgStruct
		{
			public string Msgstr;
			public string MsgType;
			public string MsgTag;
			public string MsgText;
			public string MsgId;
			public string SendEmpName;
			public string SendEmpId;
			public System.Collections.ArrayList InceptEmpId;
			public DateTime SendTime;

			/// <summary>
			/// Gives every string field the same value. ReceiveMsg passes "" and then overwrites
			/// the fields it parses.
			/// </summary>
			public MsgStruct(string Inistrc)
			{
				Msgstr = Inistrc;
				MsgType = Inistrc;
				MsgTag = Inistrc;
				MsgText = Inistrc;
				MsgId = Inistrc;
				SendEmpName = Inistrc;
				SendEmpId = Inistrc;
				InceptEmpId = new System.Collections.ArrayList();
				SendTime = DateTime.Now;
			}
		}

		public ClassCalendar(string UserName,string UMID,string ServerName)
		{
			strUserName=UserName;
			strUserId=UMID;
			strServerName = ServerName;
			strUserComputer = Dns.GetHostName();
		}

		public void Start()
		{
			ServerThread = new Thread(new ThreadStart(Listen));
			ServerThread.Name = "ClientListen";
			ServerThread.Start();

			ServerRegMsg = new Thread(new ThreadStart(MyReg));
			ServerRegMsg.Name = "ClientReg";
			ServerRegMsg.Start();
		}

		public void Close()
		{
			MyDispose();
		}

		/// <summary>
		/// Returns the shared list itself, not a copy. Callers enumerating it should lock its
		/// SyncRoot, because the listener thread clears and refills it.
		/// </summary>
		public System.Collections.ArrayList UserOnLine
		{
			get
			{
				return arrOnLine;
			}
		}

		public System.Collections.ArrayList MsgDeatil
		{
			get
			{
				return arrMsg;
			}
		}
			
		#region Connection

		private void MyDispose()
		{
			// Sent before strUserId is cleared, so the sign-off carries the current id. A failed
			// send is ignored.
			Send("5|" + strUserId);

			strUserName = "";
			strUserId = "";
			strUserComputer = "";
			strServerName = "";
			arrMsg.Clear();
			arrOnLine.Clear();

			if (bListenerStarted == true)
			{
				tcpl.Stop();
				tcpl = null;
				bListenerStarted = false;
			}

			// Stopping the listener makes the blocked accept throw, which ends Listen. Abort is
			// used only if Listen has not finished within one second.
			if (ServerThread != null && ServerThread.Join(1000) == false)
			{
				ServerThread.Abort();
				ServerThread = null;
			}

			// MyReg loops forever, so it has to be aborted; its catch swallows the abort
			// exception.
			if (ServerRegMsg != null && ServerRegMsg.IsAlive == true)
			{
				ServerRegMsg.Abort();
				ServerRegMsg = null;
			}
		}

		private void MyReg()
		{
			try
			{
				while (true)
				{
					// Sleeps before sending, so the first registration goes out about five seconds
					// after Start.
					Thread.Sleep(5000);
					Send("1|" + strUserComputer + "|" + strUserId + "|" + strUserName);
				}
			}
			catch
			{
			}
			
		}

		private void Listen()
		{
			try
			{
				// Binds to the first address DNS returns for the local host name.
				tcpl = new TcpListener(Dns.Resolve(Dns.GetHostName()).AddressList[0], nPort);
				tcpl.Start();

				bListenerStarted = true;

				StreamReader strReader = null;
				TcpClient tcpc = null;
				NetworkStream ns = null;

				while (bListenerStarted) 
				{ 
					try
					{
						tcpc = tcpl.AcceptTcpClient();
						ns = tcpc.GetStream();
						strReader = new StreamReader(ns);

						// ReadToEnd returns only when the sender closes its side, so each
						// connection carries exactly one message.
						ReceiveMsg(strReader.ReadToEnd());

						strReader.Close();
						ns.Close();
						tcpc.Close();
					}
					catch
					{
						if (tcpc != null)
							tcpc.Close();
					}
				}
			}
			catch
			{
			}
		}

		#endregion
		#region Receiving

		private void ReceiveMsg(string Msg)
		{
			try
			{
				MsgStruct MyMsgStruct = new MsgStruct("");
				MyMsgStruct.Msgstr = Msg;
				// Both separators are the same char, so this splits on each pipe. For example,
				// "20|7|Ann|..." gives retStr[0] "20" and retStr[1] "7".
				string[] retStr = Msg.Split(new Char [] {'|','|'});
				
				// The first character of the first field selects the message kind. Its second
				// character, "0" or anything else, selects the variant stored in MsgType.
				switch (retStr[0][0].ToString())
				{
					case "2":
					{
						if (retStr[0][1].ToString() == "0")
							MyMsgStruct.MsgType = "20";
						else
							MyMsgStruct.MsgType = "21";
						
						MyMsgStruct.SendEmpId = retStr[1];
						MyMsgStruct.SendEmpName = retStr[2];
						MyMsgStruct.MsgTag = retStr[3];
						MyMsgStruct.MsgText = retStr[4];
						MyMsgStruct.MsgId = retStr[5];
						// A missing field or an unparsable time throws into the outer catch, so
						// the message is dropped silently.
						MyMsgStruct.SendTime = DateTime.Parse(retStr[6]);
						arrMsg.Add(MyMsgStruct);

						break;
					}
					case "3": 
					{
						if (retStr[0][1].ToString() == "0")
							MyMsgStruct.MsgType = "30";
						else
							MyMsgStruct.MsgType = "31";

						MyMsgStruct.SendEmpId = retStr[1];
						MyMsgStruct.SendEmpName = retStr[2];
						MyMsgStruct.MsgTag = retStr[3];
						MyMsgStruct.MsgText = retStr[4];
						MyMsgStruct.MsgId = retStr[5];
						MyMsgStruct.SendTime = DateTime.Parse(retStr[6]);

						arrMsg.Add(MyMsgStruct);

						break;
					}
					case "4":
					{
						// When the second field is "2", the first stored message whose MsgId
						// matches the third field is removed. Otherwise the message is stored,
						// with its fields shifted by one.
						if (retStr[1]=="2")
						{
							for (int i=0;i<arrMsg.Count;i++)
							{
								MsgStruct StoredMsg = (MsgStruct)arrMsg[i];

								if (StoredMsg.MsgId == retStr[2])
								{
									arrMsg.Remove(StoredMsg);
									break;
								}
							}
						}
						else
						{
							if (retStr[0][1].ToString() == "0")
								MyMsgStruct.MsgType = "40";
							else
								MyMsgStruct.MsgType = "41";

							MyMsgStruct.SendEmpId = retStr[2];
							MyMsgStruct.SendEmpName = retStr[3];
							MyMsgStruct.MsgTag = retStr[4];
							MyMsgStruct.MsgText = retStr[5];
							// Index 6 is skipped, so MsgId and SendTime come from the eighth and
							// ninth fields.
							MyMsgStruct.MsgId = retStr[7];
							MyMsgStruct.SendTime = DateTime.Parse(retStr[8]);
					    
							arrMsg.Add(MyMsgStruct);
						}

						break;
					} 
					case "6":
					{
						if (retStr.Length > 0)
						{
							// Clearing and refilling under SyncRoot stops readers that also lock
							// it from seeing a half-built list.
							lock (arrOnLine.SyncRoot)
							{
								arrOnLine.Clear();
								// The loop stops one short of the end, so "a,b," yields "a" and
								// "b" and skips the empty tail.
								string[] OnlineStr = retStr[1].Split(new Char [] {',',','});
								for (int i=0;i<OnlineStr.Length - 1;i++)
									arrOnLine.Add(OnlineStr[i]);
							}
						}
						break;
					}
				}
			}
			catch	
			{}
		}
	
		#endregion
		#region Sending

		/// <summary>
		/// Builds the id from the two-digit day of the month followed by seven random digits. For
		/// example, day 5 with random 4321 gives "054321000".
		/// </summary>
		private string CreateMsgId()
		{
			string MsgId = "";
			int nDay = DateTime.Now.Day;			
			Random rnd= new Random(Guid.NewGuid().GetHashCode());
			// Next(10000000) returns 0 to 9999999. Shorter values are padded with zeros on the
			// right, so 42 becomes "4200000".
			string strRnd = rnd.Next(10000000).ToString();

			if (strRnd.Length < 7)
			{
				switch (strRnd.Length)
				{
					case 0:
						strRnd = strRnd + "0000000";
						break;
					case 1:
						strRnd = strRnd + "000000";
						break;
					case 2:
						strRnd = strRnd + "00000";
						break;
					case 3:
						strRnd = strRnd + "0000";
						break;
					case 4:
						strRnd = strRnd + "000";
						break;
					case 5:
						strRnd = strRnd + "00";
						break;
					case 6:
						strRnd = strRnd + "0";
						break;
				}
			}

			if (nDay.ToString().Length == 1)
				MsgId = "0" + nDay.ToString() + strRnd;
			else if (nDay.ToString().Length == 2)
				MsgId = nDay.ToString() + strRnd;

			return MsgId;
		}

		public int SetMsgData(int nType,string MsgTag,string Msg,string InceptList,int SendType)
		{
			// A pipe in the tag or text would shift every later field for the receiver, so it is
			// rejected.
			if (Msg == "" || InceptList == "" || (MsgTag + Msg).Contains("|"))
				return -1;

			// Only types 2 and 4 are accepted. SendType must be 0 or 1 and becomes the second
			// digit of the prefix.
			if ((nType == 2 || nType == 4) && 
				(SendType != 0 && SendType != 1))
					return -1;

			if (nType != 2 && nType != 4)
				return -1;

			string MsgStr = "";
			if (nType == 2)
			{
				if (SendType == 0)
					MsgStr = "20|" + 
						strUserId + "|" + 
						strUserName + "|" + 
						MsgTag + "|" + 
						Msg + "|" + 
						InceptList + "|" + 
						CreateMsgId();
				else
					MsgStr = "21|" + 
						strUserId + "|" + 
						strUserName + "|" + 
						MsgTag + "|" + 
						Msg + "|" + 
						InceptList + "|" + 
						CreateMsgId();
			}
			else if (nType == 4)	
			{
				// Type 4 carries an extra "1" field, which the reply overload rewrites to "2".
				if (SendType == 0)
					MsgStr = "40|1|" +  
						strUserId + "|" + 
						strUserName + "|" + 
						MsgTag + "|" + 
						Msg + "|" + 
						InceptList + "|" + 
						CreateMsgId(); 
				else
					MsgStr = "41|1|" +
						strUserId + "|" + 
						strUserName + "|" + 
						MsgTag + "|" + 
						Msg + "|" + 
						InceptList + "|" + 
						CreateMsgId(); 
			}

			return Send(MsgStr);
		}

		/// <summary>
		/// Builds type-3 messages with the booking time appended after the id, using DateTime's
		/// default string form. Unlike the first overload, it accepts an empty InceptList.
		/// </summary>
		public int SetMsgData(string MsgTag,string Msg, string InceptList, DateTime BookingTime, int SendType)
		{
			if (Msg == "" || (MsgTag + Msg).Contains("|"))
				return -1;

			if (SendType != 0 && SendType != 1)
				return -1;

			string MsgStr = "";
			if (SendType == 0)
				MsgStr = "30|" +
					strUserId + "|" + 
					strUserName + "|" + 
					MsgTag + "|" + 
					Msg + "|" +				
					InceptList + "|"+ 
					CreateMsgId() + "|" + 
					BookingTime;
			else
				MsgStr = "31|" +
					strUserId + "|" + 
					strUserName + "|" + 
					MsgTag + "|" + 
					Msg + "|" + 					
					InceptList + "|" +
					CreateMsgId() + "|" + 
					BookingTime;

			return Send(MsgStr);
		}

		public int SetMsgData(ref string RecMsgStr)
		{	
			if (RecMsgStr == "" || RecMsgStr == null)
				return -1;

			try
			{
				// Replaces only the first "|1|". Through ref, the caller receives the rewritten
				// string, which also has this user's id and name appended.
				RecMsgStr = new System.Text.RegularExpressions.Regex("\\|1\\|").Replace(RecMsgStr, "|2|", 1);
				RecMsgStr = RecMsgStr + "|" + strUserId + "|" + strUserName;
				return Send(RecMsgStr);
			}
			catch
			{
				return -1;
			}		
		}

		/// <summary>
		/// Returns 0 after writing and flushing, or -1 on any failure. Closing after the write
		/// marks the end of the message for a reader that reads to end of stream.
		/// </summary>
		private int Send(string Msg)
		{	
			TcpClient tcpc = null;
			try
			{
				tcpc = new TcpClient(strServerName, nPort);

				NetworkStream ns = tcpc.GetStream();

				StreamWriter strWriter = new StreamWriter(ns);
				strWriter.Write(Msg);
				strWriter.Flush();

				strWriter.Close();
				ns.Close();
				tcpc.Close();
			}
			catch
			{
				if (tcpc != null)
					tcpc.Close();
				return -1;
			}
			return 0;			
		}

		#endregion
	}
}
