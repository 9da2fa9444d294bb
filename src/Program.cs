/*
 * Connects to a TCP feed, sends a username line and a password line, and splits the incoming bytes
 * into messages that start with byte 2 and end with byte 4. Each complete message that passes the
 * optional regex has its newline bytes removed. It is then written to a file named by the base-36
 * count of milliseconds since a fixed start date, first as .TMP and then renamed to .TSN. Main
 * checks the arguments and hands them to MainThread, which loops forever and reconnects after a 2
 * second pause whenever an IO or socket error ends a session.
 */
using System;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Threading;

namespace TsnPipe{

	internal class Program{

	public static ASCIIEncoding enc = new ASCIIEncoding();

	static byte[] string2bytes(string s){
		return enc.GetBytes(s);
	}
	
	//convert row of strings into byte[][] for quick comparison
	static byte[][] makeByteArrayArray(string[] strings){
		byte[][] ret = new byte[strings.Length][];
		int offset = 0;
		foreach(string s in strings){
			ret[offset++] = string2bytes(s);
		}
		return ret;
	}

	//convert each string to byte[] for fast testing
	static byte[][] validMessages = makeByteArrayArray(new string[3] {"AZH", "AAI", "ACI"});
	static byte[][] validSports = makeByteArrayArray(new string[10] {"AA", "AB", "AC", "AD", "AE", "AF", "AI", "AJ", "AK", "BU"});
	static byte[][] validTypes = makeByteArrayArray(new string[5] {"E", "F", "P", "Q", "R"});
	static byte[] bcBytes = string2bytes("BC-");
	static byte[] offshoreBytes = string2bytes(";ODDS-OFFSHORE");

	//quick test if message received has content we want to save.
	static bool byteArrayCompare(byte[] match, byte[] target, int offset){
		foreach(byte t in match){
			if(t != target[offset]){
				return false;
			}
			offset++;
		}
		return true;
	}

	//pull out AZH or AAHERORGH fro AZH;OFF-OFF whatever
	public static string getMessageCode(byte[] message, int size){
		if(size < 3)
			{return "xSx";}	//error
		return enc.GetString(message, 3, 3);
	}

	/// <summary>
	/// Accepts only messages starting with "BC-". They must then carry ";ODDS-OFFSHORE" at offset 6
	/// (which needs 20 bytes), or have a sport code at offsets 3-4 and a type letter at offset 5.
	/// For example, "BC-AAE" passes through sport "AA" and type "E".
	/// </summary>
	public static bool savableMessage(byte[] message, int len){
		if(len < 7) {return false;}
		if(!byteArrayCompare(bcBytes, message, 0)) {return false;}
		if(len >= 20 && byteArrayCompare(offshoreBytes, message, 6)) {return true;}
		foreach(byte[] sport in validSports){
			if(byteArrayCompare(sport, message, 3)){
				foreach(byte[] type in validTypes){
					if(byteArrayCompare(type, message, 5)){
						return true;
					}
				}
			}
		}
		return false;
	}

	static char[] digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();

	/// <summary>
	/// Fills the digits from the right, one remainder by 36 each step, so digits above len are cut
	/// off. For example, base36(37, 3) gives ret[2]='1', then ret[1]='1', then ret[0]='0', which is
	/// "011".
	/// </summary>
	public static string base36(long value, int len){
		char [] ret = new char[len];
		while(len-- > 0){
			int digit = (int)(value % 36L);
			ret[len] = digits[digit];
			value /= 36L;
		}
		return new string(ret);
	}

	public static void MainThread(string writepath, 
                                  string host, int port, 
                                  string username, string password, 
                                  int timeout, 
                                  Regex filter){
			
		// will be of format c:\\sports\\secondnumber\\5344b3c5.TMP 	thereby 20 bigger distinct file names.
		string writedir = Path.GetDirectoryName(writepath + Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
		long epochMs = new DateTime(2009, 05, 22).Ticks/10000;
		string line;

		while(true){

			try {
				Console.WriteLine("Creating TcpClient...");
				// The using block disposes the client on every way out, so each retry of the outer
				// loop opens a fresh connection.
				using (TcpClient c = new TcpClient()) {
					Console.WriteLine("Setting recieve timeout to [{0}] seconds...", timeout);
					// Read throws an IOException when no data arrives within this time, which ends
					// the session and leads to a reconnect.
					c.ReceiveTimeout = timeout*1000;

					Console.WriteLine("Connect socket [{0}:{1}]...", host, port);
					c.Connect(host, port);

					Console.WriteLine("Getting Stream...");
					Stream s = c.GetStream();

					Console.WriteLine("pausing...");
					System.Threading.Thread.Sleep(2000);

					Console.WriteLine("logging in username [{0}]...", username);
					// Each login line ends in CRLF and is sent after a fixed pause. No reply from
					// the server is read or checked.
					line = username + "\r\n";
					s.Write(enc.GetBytes(line), 0, enc.GetByteCount(line));
					Console.WriteLine("pausing...");
					System.Threading.Thread.Sleep(2000);
					Console.WriteLine("logging in password [****]...");
					line = password + "\r\n";
					s.Write(enc.GetBytes(line), 0, enc.GetByteCount(line));
					Console.WriteLine("logged in!");

					byte[] buffer;
					// These framing variables live outside the read loop, so a message split
					// across several reads is still put back together. They are reset only when a
					// new connection starts.
					int bufcount = 0;
					bool inamessage = false;
					// Read chunks out of buffer and save them to files
					byte[] chunk = new byte[30000];

					while(true){
						buffer = new byte[2000];					
						Console.WriteLine("Reading...");
						int count = s.Read(buffer, 0, buffer.Length);
						// EndOfStreamException is an IOException, so a closed connection falls
						// into the reconnect path.
						if(count <= 0)
							throw new EndOfStreamException("End of stream reached");
						line = enc.GetString(buffer, 0, count);
						Console.WriteLine("Read {0} bytes==============", count);
						Console.WriteLine(line);
						Console.WriteLine("============================");

						//find all messages
						for(int i = 0; i < count; i++){
							if(buffer[i] == 2){
								//this is the start of a new message
								if(inamessage) Console.WriteLine("***Dropped unterminated message {0} bytes long", bufcount);
								//start the count over..
								bufcount = 0;
								inamessage = true;
							}else if(buffer[i] == 4){
								if(inamessage){
									
									string message = enc.GetString(chunk, 0, bufcount);
									// The filter sees the message before newlines are stripped,
									// and non-ASCII bytes are decoded as '?'.
									if(filter == null || filter.Match(message).Success){
										// Ticks are 100 ns units, so dividing by 10000 gives
										// milliseconds since year 1, and subtracting epochMs
										// gives milliseconds since that start date. For example, 1
										// day after it is 86400000 ms, which base36 renders as
										// "001FF6Z4".
										long nowMs = DateTime.Now.Ticks/10000;
										string filename = writedir + base36(nowMs - epochMs, 8) + ".TMP";
										// remove \n from the stream in place to make it similar to windows sockets
										int oidx = 0;
										int nidx = 0;
										// Compacts the message in place by copying each kept byte
										// down to nidx. For example, "A\nB" with bufcount 3
										// becomes "AB" with bufcount 2.
										while(oidx < bufcount){
											if(chunk[oidx] == '\n'){
												oidx++;
												continue;
											}
											if(oidx != nidx) chunk[nidx] = chunk[oidx];
											oidx++;
											nidx++;
										}
										bufcount = nidx;
										// ensure the target directory exists
										if(!Directory.Exists(writedir)){
											Console.WriteLine("Creating target directory {0}...", writedir);
											Directory.CreateDirectory(writedir);
										}
										using(FileStream w = File.Create(filename, bufcount)){
											w.Write(chunk, 0, bufcount);
										}
										// The .TSN name appears only after the whole message has
										// been written and the stream closed.
										File.Move(filename, Path.ChangeExtension(filename, "TSN"));
										//msec to sec on fast CPU's gets us in dups; return the favor
										while(DateTime.Now.Ticks/10000 == nowMs){
											System.Threading.Thread.Sleep(1);
										}
										Console.WriteLine("Wrote message {0} bytes long to {1}", bufcount, filename);
									}else{
										Console.WriteLine("(Message Filtered)");
									}
									bufcount = 0;
									inamessage = false;
								}
							}else{
								if(inamessage){
									if(bufcount < chunk.Length){
										chunk[bufcount++] = buffer[i];
									}else{
										Console.WriteLine("Dropped oversized message {0} bytes long", bufcount);
										// The message is abandoned, and the bytes that follow are
										// ignored until the next start byte arrives.
										inamessage = false;
									}
								}
							}
						}
					}
				}
			}catch(System.IO.IOException ex){
				// Only IO and socket errors are retried here. Any other exception leaves
				// MainThread and reaches the handler in Main, which ends the program.
				Console.WriteLine("Ioexception:"+ex.ToString());
			}catch(System.Net.Sockets.SocketException ex){
				Console.WriteLine("SocketException:"+ex.ToString());
			}
		    Console.WriteLine("Pausing After Exception...");
		    System.Threading.Thread.Sleep(2000);
		}//loop back

	}

	static void Main(string[] args){
			Console.WriteLine("TSN named pipe server (c)2009 Sam Porter [http://porter.example]");
			string filter;
			// Six arguments run without a filter, and a seventh argument is taken as the regex.
			switch(args.Length){
				case 7:
					filter = args[6];
					break;
				case 6:
					filter = null;
					break;
				default:
					Console.WriteLine("Args: filewrite path, TSN host, TSN port, TSN username, TSN password, timeout in seconds, [RegEx filter]");
					return;
			}

			try{
				// A bad port or timeout number, or an invalid regex, throws here and is reported
				// by the catch below.
				MainThread(args[0], args[1], Int32.Parse(args[2]), args[3], args[4], Int32.Parse(args[5]),
				             filter == null ? null : new Regex(filter));
			}
			catch(Exception ex){
				Console.WriteLine("Tell sam the execption was:"+ex.ToString());
			}
		}
	}
}
