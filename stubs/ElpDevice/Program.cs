// Stand-in for the ELP controller (a device, not rebuilt here): it answers AutoUpdate's commands
// over any of its links and stores what it receives in a folder, so that an upload can be run and
// checked without the controller.
using System;
using System.IO;
using System.Text;
using System.Threading;
using AutoUpdate;

namespace ElpDevice
{
	
	/// <summary>
	/// Stand-in for the controller: the device's end of the link.
	/// </summary>
	class Program
	{
		
		static void Main(string[] args)
		{
			if(args.Length < 10){
				Console.WriteLine("use: ElpDevice com_port mode local_addr remote_addr port com_speed dev_addr model flash_model folder [password [locked_modes]]");
				Console.WriteLine("mode is server or client for TCP; give - for what the link doesn't use");
				Console.WriteLine("locked_modes are the modes of command 127 that the password locks, 05 by default");
				return;
			}
			string comPort = args[0];
			bool isServer = args[1] == "server";
			string localAddr = args[2];
			string remoteAddr = args[3];
			int port = args[4] == "-" ? 0 : int.Parse(args[4]);
			int comSpeed = Array.IndexOf(MainClass.BoudrateName, args[5]);
			if(comSpeed < 0){
				comSpeed = 2;
			}
			byte devAddr = byte.Parse(args[6]);
			string folder = args[9];
			byte[] password = args.Length > 10 ? Padded(args[10], 8) : null;
			string lockedModes = args.Length > 11 ? args[11] : "05";
			// Files by the mode of command 127 that starts them.
			string[] fileNames = new string[]{"project.hex", null, "regsdefvals.hex", "alarms.hex", null, "regsdescr.hex", null, "menuctrl.hex"};
			string current = null;
			Directory.CreateDirectory(folder);
			
			// Waits for the link, as a TCP client waits for the program to listen.
			void Open(uint speed){
				while(!SerialCom.Open(comPort, localAddr, remoteAddr, port, isServer, speed, 1000)){
					Thread.Sleep(100);
				}
			}
			// Starts the file of a mode of command 127, empty.
			void Start(int mode){
				current = Path.Combine(folder, fileNames[mode]);
				File.WriteAllBytes(current, new byte[0]);
			}
			
			Console.WriteLine("Device opening " + comPort);
			Open(MainClass.Boudrate[comSpeed]);
			byte[] frame = new byte[265];
			while(true){
				uint length = SerialCom.Recive(ref frame);
				if(length < 2 || frame[0] != devAddr){
					continue;
				}
				byte command = frame[1];
				byte mode = frame[2];
				Console.WriteLine("Command " + command + (length > 2 ? "/" + mode : "") + ", " + length + " bytes");
				byte[] reply = new byte[]{devAddr, 127, mode};
				if(command == 0x11 || command == 0x12){
					reply = new byte[18];
					reply[0] = devAddr;
					reply[1] = command;
					reply[2] = 15;
					Array.Copy(Padded(args[command == 0x11 ? 7 : 8], 11), 0, reply, 7, 11);
				}else if(command == 126){
					SerialCom.Close();
					Console.WriteLine("Speed " + MainClass.Boudrate[mode]);
					Open(MainClass.Boudrate[mode]);
					continue;
				}else if(command == 125){
					File.WriteAllBytes(Path.Combine(folder, "version.hex"), frame[2..18]);
					reply = new byte[]{devAddr, 125};
				}else if(command != 127){
					reply = new byte[]{devAddr, (byte)(command | 0x80), 1};
				}else if(mode < fileNames.Length && fileNames[mode] != null){
					if(password != null && lockedModes.Contains(mode.ToString())){
						reply = new byte[]{devAddr, 255, 4};
					}else{
						Start(mode);
					}
				}else if(mode == 1 && current != null){
					using(FileStream fs = new FileStream(current, FileMode.Append)){
						fs.Write(frame, 3, (int)length - 3);
					}
				}else if(mode == 4 || mode == 6 || mode == 8){
					current = null;
				}else if(mode == 15 && password != null){
					if(Convert.ToHexString(frame, 3, 8) == Convert.ToHexString(password)){
						Console.WriteLine("Unlocked");
						// Unlocked, but not in download mode until the mode is asked for again.
						password = null;
					}else{
						reply = new byte[]{devAddr, 255, 3};
					}
				}else if(mode == 14){
					File.WriteAllText(Path.Combine(folder, "password"), Encoding.ASCII.GetString(frame, 3, 8).TrimEnd('\0'));
				}else if(mode != 15){
					reply = new byte[]{devAddr, 255, 1};
				}
				SerialCom.Send(reply, (uint)reply.Length);
			}
		}
		
		/// <summary>
		/// The text's bytes, cut or zero-padded to length.
		/// </summary>
		static byte[] Padded(string text, int length){
			byte[] bytes = new byte[length];
			Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, length), bytes, 0);
			return bytes;
		}
	}
}
