/*
 * Reads positional command-line arguments, builds one Downloader from them and runs it, then waits
 * for a key. The link type in the first argument decides which of the optional arguments come
 * next. Any exception while parsing, such as too few arguments or a bad number, prints the usage
 * text.
 */
using System;

namespace AutoUpdate
{
	class MainClass
	{
		/// <summary>
		/// Kept in step with Boudrate: the index of the matching name is passed on as comSpeed and
		/// used to look up the rate.
		/// </summary>
		public static string[] BoudrateName = new string[]{
			"2k4",
			"4k8",
			"9k6",
			"14k4",
			"19k2",
			"28k8",
			"38k4",
			"57k6",
			"76k8",
			"115k2",
		};
		
		public static uint[] Boudrate = new uint[]{
			2400,
			4800,
			9600,
			14400,
			19200,
			28800,
			38400,
			57600,
			76800,
			115200,
		};
		
		
	
		/// <summary>
		/// pos is a cursor that moves forward through args as each expected field is read.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			string comPort = "";
			bool isServer;
			string localAddr = "";
			string remoteAddr = "";
			int port = 0;
			int comSpeed=0;
			int comDelay=0;
			byte devAddr;
			string devName;
			string pass = null;
			int pos = 0;
			
			try{
				comPort = args[pos++];
				isServer = false;
				if (comPort == "TCP") {
					// Mode is compared in any case, so "client" and "Client" are both accepted.
					if (string.Equals(args[pos], "Client", StringComparison.OrdinalIgnoreCase)) {
						isServer = false;
					} else if (string.Equals(args[pos], "Server", StringComparison.OrdinalIgnoreCase)) {
						isServer = true;
					} else {
						throw new Exception();
					}
					pos ++;
				}

				// A TCP server reads only a local address, a TCP client only a remote one, and UDP
				// reads both, in that order.
				if ((comPort == "TCP" && isServer == true) || comPort == "UDP") {
					localAddr = args[pos++];
				}

				if ((comPort == "TCP" && isServer == false) || comPort == "UDP") {
					remoteAddr = args[pos++];
				} 
				
				if (comPort == "TCP" || comPort == "UDP") {
					port = int.Parse(args[pos++]);
				}
				
				
				// The speed token is compared by exact, case-sensitive match. Example: "19k2"
				// gives index 4, that is 19200 baud.
				if (comPort != "TCP" && comPort != "UDP") {
					int i = 0;
					for (; i < MainClass.BoudrateName.Length; i++) {
						if(args[pos] == MainClass.BoudrateName[i]){
							pos++;
							comSpeed = i;
							break;
						}
					}
					// An unknown token is still consumed and falls back to index 2, that is 9600
					// baud.
					if (i == MainClass.BoudrateName.Length) {
						pos++;
						comSpeed = 2;
					}
				}
				
				comDelay = int.Parse(args[pos++]);
				// byte.Parse throws for values outside 0..255, which leads to the usage text.
				devAddr = byte.Parse(args[pos++]);
				devName = args[pos++];
				
				// The password is the only optional trailing argument; when it is absent, pass
				// stays null.
				if (pos < args.Length) {
					if (args[pos] != null) {
						pass = args[pos];
					}
				}
			}catch(Exception){
				Console.WriteLine("use: AutoUpdate.exe com_port [mode] [local_addr] [remote_addr] [port] [com_speed] com_delay dev_addr dev_model [password]");
				Console.WriteLine();
				Console.WriteLine("com_port      communication port (eg. USB/TCP/UDP/COMx)");
				Console.WriteLine("mode          when use TCP as com_port must precise client or server mode (choose: client / server)");
				Console.WriteLine("local_addr    when use UDP or TCP in Sever mode set your local address (ip or domain)");
				Console.WriteLine("remote_addr   when use UDP or TCP in Client mode set remote address (ip or domain)");
				Console.WriteLine("port          when use TCP or UDP set port number");
				Console.WriteLine("com_speed     when use USB or COMx serial connection (choose: 9k6 / 14k4 / 19k2 / 28k8 / 38k4 / 57k6 / 76k8 / 115k2)");
				Console.WriteLine("com_delay     communication delay in ms. Use 300 for normal cable connection. If have some problems try to set 1000 or above");
				Console.WriteLine("dev_addr      device address");
				Console.WriteLine("dev_model     device model name (eg. ELP07T31-V");
				Console.WriteLine("password      us if device should be password locked. Max 8 characters");
				Console.WriteLine();
				Console.WriteLine("Press enter key");
				Console.Read();
				return;
			}
			
			Downloader dw = new Downloader(comPort, isServer, localAddr, remoteAddr, port, comSpeed, comDelay, devAddr, devName, pass);
			dw.Download();
			Console.WriteLine("Press enter key");
			Console.Read();
		}
	}
}
