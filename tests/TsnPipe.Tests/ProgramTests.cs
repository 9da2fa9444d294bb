/*
 * Runs the built TsnPipe.dll as a child process through dotnet and plays its feed server on a
 * loopback listener, so each test drives the program from outside. capture starts the program
 * against a fresh temporary directory, lets the test's feed action accept it and send framed
 * messages, then polls for .TSN files, kills the program and returns the files' names and texts.
 * login checks the two credential lines that each connection must send before the feed writes
 * anything. The temporary directory is deleted when capture returns or throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TsnPipe.Tests{

	// Each test runs the built TsnPipe.dll as its users do and plays the feed server itself.
	public class ProgramTests{

		static ASCIIEncoding enc = new ASCIIEncoding();

		static byte[] frame(params string[] messages){
			return enc.GetBytes(string.Concat(messages.Select(m => "\u0002" + m + "\u0004")));
		}

		static Process start(StringBuilder output, params string[] args){
			ProcessStartInfo info = new ProcessStartInfo("dotnet");
			info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TsnPipe.dll"));
			foreach(string a in args) info.ArgumentList.Add(a);
			info.RedirectStandardOutput = true;
			Process p = Process.Start(info);
			// the program prints every byte it reads, so drain its output as it comes
			p.OutputDataReceived += (sender, e) => { lock(output) output.AppendLine(e.Data); };
			p.BeginOutputReadLine();
			return p;
		}

		//accept the program's connection and check its two login lines
		static Socket login(TcpListener feed){
			Task<Socket> accepting = feed.AcceptSocketAsync();
			Assert.True(accepting.Wait(20000), "the program did not connect");
			Socket c = accepting.Result;
			c.ReceiveTimeout = 20000;
			string got = "";
			byte[] buffer = new byte[100];
			// Splitting "user\r\npass\r\n" on CRLF yields three pieces, the last empty, so the
			// loop stops after both lines or when the program closes its end.
			while(got.Split("\r\n").Length < 3){
				int count = c.Receive(buffer);
				if(count <= 0) break;
				got += enc.GetString(buffer, 0, count);
			}
			Assert.Equal("user\r\npass\r\n", got);
			return c;
		}

		//run the program against feed until it has written the expected number of files; gives their names and texts in name order
		static (string name, string text)[] capture(int expected, Action<TcpListener> feed, params string[] filter){
			string root = Path.Combine(Path.GetTempPath(), "TsnPipe.Tests." + Guid.NewGuid().ToString("N"));
			// the write directory itself is left for the program to create
			string dir = Path.Combine(Directory.CreateDirectory(root).FullName, "out");
			// Port 0 lets the system choose a free port, which is read back on the next lines and
			// passed to the program.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
			Process p = start(new StringBuilder(), new[]{dir, "127.0.0.1", port, "user", "pass", "30"}.Concat(filter).ToArray());
			try{
				feed(listener);
				Stopwatch waited = Stopwatch.StartNew();
				// Polls every 100 ms for up to 20 seconds, searching the whole temporary root
				// rather than only dir.
				while(Directory.GetFiles(root, "*.TSN", SearchOption.AllDirectories).Length < expected && waited.ElapsedMilliseconds < 20000){
					Thread.Sleep(100);
				}
				// The program is killed before its files are listed, so it writes nothing more
				// while they are read.
				p.Kill();
				p.WaitForExit();
				string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
				return files.Select(f => (Path.GetFileName(f), File.ReadAllText(f))).ToArray();
			}finally{
				p.Kill();
				listener.Stop();
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void PrintsUsageOnWrongArgumentCount(){
			// Passes zero and then three arguments, both of which must make the program print its
			// usage and exit within 20 seconds.
			foreach(string[] args in new[]{new string[0], new[]{"a", "b", "c"}}){
				StringBuilder output = new StringBuilder();
				Process p = start(output, args);
				bool ended = p.WaitForExit(20000);
				if(!ended) p.Kill();
				p.WaitForExit();
				Assert.True(ended, "the program did not end by itself");
				Assert.Contains("Args: filewrite path, TSN host, TSN port", output.ToString());
			}
		}

		[Fact]
		public void WritesEachMessageAsItsOwnFile(){
			var files = capture(3, listener => {
				using(Socket c = login(listener)) c.Send(frame("first", "a\r\nb", "third"));
			});
			Assert.Equal(new[]{"first", "a\rb", "third"}, files.Select(f => f.text));
			// Dividing ticks by 10000 gives milliseconds, so now is the number of milliseconds
			// elapsed since the fixed reference date.
			long now = DateTime.Now.Ticks/10000 - new DateTime(2009, 05, 22).Ticks/10000;
			foreach(var f in files){
				Assert.Matches("^[0-9A-Z]{8}\\.TSN$", f.name);
				long ms = 0;
				// Reads the name as eight base-36 digits, so "0000001A" gives 1*36 + 10 = 46 ms.
				foreach(char digit in f.name.Substring(0, 8)) ms = ms*36 + "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(digit);
				Assert.InRange(ms, now - 60000, now);
			}
		}

		[Fact]
		public void KeepsOnlyMessagesMatchingTheFilter(){
			var files = capture(1, listener => {
				using(Socket c = login(listener)) c.Send(frame("dropped", "kept"));
			}, "^kept");
			Assert.Equal(new[]{"kept"}, files.Select(f => f.text));
		}

		[Fact]
		public void ReconnectsWhenTheFeedCloses(){
			var files = capture(2, listener => {
				using(Socket first = login(listener)) first.Send(frame("one"));
				// The second login succeeds only if the program connects again after the first
				// socket is closed.
				using(Socket second = login(listener)) second.Send(frame("two"));
			});
			Assert.Equal(new[]{"one", "two"}, files.Select(f => f.text));
		}

		[Fact]
		public void FramingDropsBrokenAndOversizedFrames(){
			var files = capture(4, listener => {
				using(Socket c = login(listener)){
					// Bytes sent before any start byte, a frame cut short by a new start byte, and
					// a 30001-character frame are all expected to be dropped.
					c.Send(enc.GetBytes("outside"));
					c.Send(frame("A"));
					c.Send(enc.GetBytes("\u0002cut off"));
					c.Send(frame("B", new string('x', 30001), "C"));
					c.Send(enc.GetBytes("\u0002D1"));
					// The pause makes D reach the program in two reads, which must still be joined
					// into one message.
					Thread.Sleep(500);
					c.Send(enc.GetBytes("D2\u0004"));
				}
			});
			Assert.Equal(new[]{"A", "B", "C", "D1D2"}, files.Select(f => f.text));
		}
	}
}
