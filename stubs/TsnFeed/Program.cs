// A stand-in for the TSN feed server, written from what src/Program.cs expects of the feed and
// nothing more. It listens on 127.0.0.1:<port>, takes one connection and its two login lines,
// then sends the messages on its standard input: each non-empty line is a line of the current
// message, and an empty line or the end of the input ends it. A message is sent as byte 2, its
// lines joined with CRLF, then byte 4. At the end of its input it closes the connection.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TsnFeed{

	internal class Program{

	static void Main(string[] args){
		ASCIIEncoding enc = new ASCIIEncoding();
		TcpListener listener = new TcpListener(IPAddress.Loopback, Int32.Parse(args[0]));
		listener.Start();
		Console.WriteLine("Listening on 127.0.0.1:{0}...", args[0]);
		using(TcpClient c = listener.AcceptTcpClient()){
			listener.Stop();
			Stream s = c.GetStream();
			StreamReader login = new StreamReader(s, enc);
			string username = login.ReadLine();
			login.ReadLine();	//the password
			Console.WriteLine("login {0}", username);
			StringBuilder message = null;
			string line;
			do{
				line = Console.In.ReadLine();
				if(!string.IsNullOrEmpty(line)){
					message = message == null ? new StringBuilder(line) : message.Append("\r\n").Append(line);
				}else if(message != null){
					byte[] frame = enc.GetBytes("\u0002" + message + "\u0004");
					s.Write(frame, 0, frame.Length);
					Console.WriteLine("sent {0} bytes", frame.Length);
					message = null;
				}
			}while(line != null);
		}
	}
	}
}
