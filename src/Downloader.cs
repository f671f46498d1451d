/*
 * Runs one full firmware update of a single addressed device over the link that SerialCom opens.
 * First it checks the name the device reports against the expected model, and switches older
 * devices from 9600 baud to the chosen rate. It then streams the project, default-value, alarm,
 * variable-description and menu files in chunks of up to 256 bytes, and each section is opened and
 * closed by its own command packet. A locked device is unlocked with the given or typed password,
 * which is kept for a later section. From the first file onward, every exit goes through
 * finishTransmition, which closes the link.
 */
using System;
using System.IO;

namespace AutoUpdate
{
	
	/// <summary>
	/// Holds the link settings given to the constructor; oldDevice is set at the start of each
	/// Download call and read again by finishTransmition.
	/// </summary>
	public class Downloader
	{
		
		/// <summary>
		/// Sent as the first byte of every packet, so only the device at this address is meant to
		/// act on it.
		/// </summary>
		private byte devAddr;
		private string comPort;
		private bool isServer;
		private string localAddr;
		private string remoteAddr;
		private int port;
		/// <summary>
		/// An index into MainClass.Boudrate, not a rate in baud; older devices are also sent this
		/// index as a raw byte.
		/// </summary>
		private uint comSpeed;
		private int comDelay;
		/// <summary>
		/// Null when no password argument was given; a non-null value is tried on a locked device
		/// and written to it at the end.
		/// </summary>
		private string pass;
		
		private string devName;
		
		/// <summary>
		/// Relative names, so FileStream resolves them against the process's current directory.
		/// </summary>
		private string projFilename;
		private string defvalsFileName;
		private string regsFileName;
		private string menuFileName;
		private string alarmFileName;
		private string versionFileName;
		
		/// <summary>
		/// True when the expected name holds one of two older model prefixes; it picks the
		/// 9600-baud start here and the rate restore in finishTransmition.
		/// </summary>
		private bool oldDevice;
		
		public Downloader(string comPort, bool isServer, string localAddr, string remoteAddr, int port, int comSpeed, int comDelay, byte devAddr, string devName, string pass)
		{
			this.comPort = comPort;
			this.isServer =isServer;
			this.localAddr = localAddr;
			this.remoteAddr = remoteAddr;
			this.port = port;
			this.comSpeed = (uint)comSpeed;
			this.comDelay = comDelay;
			this.devAddr = devAddr;
			this.devName = devName;
			this.pass = pass;
			
			projFilename = "project.hex";
			defvalsFileName = "regsdefvals.hex";
			regsFileName = "regsdescr.hex";
			menuFileName = "menuctrl.hex";
			alarmFileName = "alarms.hex";
			versionFileName = "version.hex";
		}

		/// <summary>
		/// Aborts with a console message at the first failed step, so a device can be left with
		/// only some sections written.
		/// </summary>
		public void Download(){
			oldDevice = false;
			// Contains is case-sensitive, so the prefix must match in upper case.
			if(devName.Contains("ELP09") || devName.Contains("ELP07")){
				oldDevice = true;
			}
			// Stays null until the user is asked for a password; the variables-description step
			// checks it so it does not ask twice.
			string devPass = null;

			bool isOpened;
			try{
				if(oldDevice){
					// Older devices are reached at 9600 first; they move to the chosen rate only
					// after the command sent further down.
					isOpened = SerialCom.Open(comPort, localAddr, remoteAddr, port, isServer, 9600, comDelay);
				}else{
					isOpened = SerialCom.Open(comPort, localAddr, remoteAddr, port, isServer, MainClass.Boudrate[comSpeed], comDelay);
				}
				if(!isOpened){
					Console.WriteLine("Can't open " + comPort +  " port!\nPlease check connection.");
					return;
				}
			}catch(Exception xcp){
				Console.WriteLine(xcp.Message);
				return;
			}

			// 265 bytes fits the 3-byte header plus a full 256-byte chunk (259 bytes); Recive
			// fills readData, which is also reused as a send buffer.
			byte[] writeData = new byte[265];
			byte[] readData = new byte[265];
			uint rslt;
			
			int fail_cnt=0;
			// Sends the identity query up to three times and succeeds only on an 18-byte reply.
			do{
				readData[0] = devAddr;
				readData[1] = 0x11;
				SerialCom.Send(readData, 2);
				rslt = SerialCom.Recive(ref readData);
				if(rslt != 18){
					fail_cnt ++;
				}
			}while(rslt != 18 && fail_cnt < 3);
			
			if(rslt != 18){
				SerialCom.Close();
				Console.WriteLine("Can't connected to device!\nPlease check connection.");
				return;
			}
			
			System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
			// The name starts at reply byte 7 and ends at the first 0 or 0xFF, or at byte 17.
			// Example: five letters in bytes 7..11 and 0 in byte 12 give cnt 12 and a 5-character
			// name.
			int cnt = 7;
			for (; cnt < 18; cnt++) {
				if (readData[cnt] == 0xFF || readData[cnt] == 0) {
					break;
				}
			}
			string connectedDevName = asciiEncoding.GetString(readData, 7, cnt - 7);
			
			// Only the first five characters are compared; a name shorter than five on either side
			// counts as a mismatch and triggers the second query (0x12), whose reply is reported
			// as the name read from flash.
			if(connectedDevName.Length < 5 || devName.Length < 5 || devName.Substring(0, 5) != connectedDevName.Substring(0, 5)){
				fail_cnt=0;
				do{
					readData[0] = devAddr;
					readData[1] = 0x12;
					SerialCom.Send(readData, 2);
					rslt = SerialCom.Recive(ref readData);
					if(rslt != 18){
						fail_cnt ++;
					}
				}while(rslt != 18 && fail_cnt < 3);
				
				if(rslt != 18){
					SerialCom.Close();
					Console.WriteLine("Can't connected to device!\nPlease check connection.");
					return;
				}
				
				cnt = 7;
				for (; cnt < 18; cnt++) {
					if (readData[cnt] == 0xFF || readData[cnt] == 0) {
						break;
					}
				}
				string saveDevName = asciiEncoding.GetString(readData, 7, cnt - 7);
				if(saveDevName.Length < 5 || devName.Length < 5 || devName.Substring(0, 5) != saveDevName.Substring(0, 5)){
				
					Console.WriteLine("Connected device is different then project!\nConnected device name: " + connectedDevName);
					Console.WriteLine("Device name readed from flash: " + saveDevName);
					Console.WriteLine("Continue? (Y/N)");
					// ReadKey(true) does not echo the key, and ConsoleKey.Y matches both cases;
					// any other key closes the port and stops.
					ConsoleKeyInfo key = Console.ReadKey(true);
					if (key.Key != ConsoleKey.Y) {
						SerialCom.Close();
						return;
					}
				}
			}
			
			// change com port settings on old dev
			if(oldDevice){
				// Sends the rate index to the older device, then reopens the port at the matching
				// rate. A reply of any length is taken as refusal, so the code expects silence
				// after the switch.
				readData[0] = devAddr;
				readData[1] = 126;
				readData[2] = (byte)comSpeed;
				
				SerialCom.Send(readData, 3);
				rslt = SerialCom.Recive(ref readData);
				
				SerialCom.Close();
				if(rslt > 0){
					Console.WriteLine("Can't set boud rate.");
					return;
				}
				
				try{
					if(!SerialCom.Open(comPort, localAddr, remoteAddr, port, isServer, MainClass.Boudrate[comSpeed], comDelay)){
						Console.WriteLine("Can't open " + comPort +  " port!\nPlease check connection.");
						return;
					}
				}catch(Exception xcp){
					Console.WriteLine(xcp.Message);
					return;
				}
			}
			//*** end of com port settings for old dev
			
			// write to device
			FileStream fs;
			FileInfo fi;
			
			Console.WriteLine("Program downloading");
			int totalBytes = 0;
			try{
				// FileMode.Open throws when the file is missing, which lands in the catch below.
				fs = new FileStream(projFilename, FileMode.Open);
				fi = new FileInfo(projFilename);
			}catch(Exception){
				finishTransmition();
				Console.WriteLine("Can't find compiled program!");
				return;
			}
			// Sub-code 0 asks for program download mode. A 3-byte reply is accepted when byte 1 is
			// below 128, or when byte 2 is 4, which leads into the password handshake.
			readData[0] = devAddr;
			readData[1] = 127;
			readData[2] = 0;
			SerialCom.Send(readData, 3);
			rslt = SerialCom.Recive(ref readData);
			if (rslt != 3 || (readData[1]>=128 && readData[2] != 4)) {
				finishTransmition();
				fs.Close();
				Console.WriteLine("Can't set software download mode on device!");
				return;
			}
			// The strict ">128" here, against ">=128" above, means a byte-1 value of exactly 128
			// with code 4 skips both unlock paths.
			if(readData[1]>128 && readData[2] == 4){
				if (pass != null) {
					writeData[0] = devAddr;
					writeData[1] = 127;
					writeData[2] = 15;
					// Packs at most 8 characters after the header and zero-fills the rest.
					// Example: "abc" fills bytes 3..5, and bytes 6..10 become 0; 11 bytes are
					// sent. The byte cast keeps only the low 8 bits of each char.
					for (cnt = 0; cnt < pass.Length && cnt < 8; cnt++) {
						writeData[cnt + 3] = (byte)pass[cnt];
					}
					for (; cnt < 8; cnt++) {
						writeData[cnt + 3] = 0;
					}
					SerialCom.Send(writeData, 3 + 8);
					rslt = SerialCom.Recive(ref readData);
					// Code 3 in a refusal is let through here so that the prompt below can take
					// over.
					if (rslt != 3 || (readData[1]>=128 && readData[2]!=3)) {
						finishTransmition();
						fs.Close();
						Console.WriteLine("Can't set software download mode on device!");
						return;
					}
					// Unlocked: download mode is requested again.
					if (readData[1] < 128) {
						writeData[2] = 0;
						SerialCom.Send(writeData, 3);
						rslt = SerialCom.Recive(ref readData);
						if (rslt != 3 || (readData[1]>=128)) {
							finishTransmition();
							fs.Close();
							Console.WriteLine("Can't set software download mode on device!");
							return;
						}
					}
				}
				// Reached with the refusal either from the stored-password attempt or, when pass
				// is null, still from the first download-mode reply.
				if(readData[1]>128 && (readData[2] == 4 || readData[2] == 3)){
					devPass = "";
					Console.Write("Enter password:");
					int tmpInt;
					do{
						// Reads until carriage return or the end of input; the line feed that
						// follows stays in the input buffer.
						tmpInt = Console.Read();
						// 13 is the carriage return that ends the line; -1 means input has ended.
						if (tmpInt != 13 && tmpInt != -1) {
							devPass += (char)tmpInt;
						}
					}while(tmpInt != 13 && tmpInt != -1);
					writeData[0] = devAddr;
					writeData[1] = 127;
					writeData[2] = 15;
					for (cnt = 0; cnt < devPass.Length && cnt < 8; cnt++) {
						writeData[cnt + 3] = (byte)devPass[cnt];
					}
					for (; cnt < 8; cnt++) {
						writeData[cnt + 3] = 0;
					}
					SerialCom.Send(writeData, 3 + 8);
					rslt = SerialCom.Recive(ref readData);
					if (rslt != 3 || (readData[1]>=128)) {
						finishTransmition();
						fs.Close();
						Console.WriteLine("Can't set software download mode on device!\nProbably password is incorrect.");
						return;
					}
					
					writeData[0] = devAddr;
					writeData[1] = 127;
					writeData[2] = 0;
					SerialCom.Send(writeData, 3);
					rslt = SerialCom.Recive(ref readData);
					if (rslt != 3 || (readData[1]>=128)) {
						finishTransmition();
						fs.Close();
						Console.WriteLine("Can't set software download mode on device!");
						return;
					}
				}
			}
			// Loops by the byte count Read returns. Example: a 600-byte file goes in chunks of
			// 256, 256 and 88, each followed by a dot.
			while (totalBytes < fi.Length) {
				writeData[0] = devAddr;
				writeData[1] = 127;
				writeData[2] = 1;
				int readedBytes = fs.Read(writeData, 3, 256);
				totalBytes += readedBytes;
				
				fail_cnt = 0;
				// Resends the same chunk while the reply is bad, and gives up after the third bad
				// reply in a row; a good reply resets the counter and moves on to the next chunk.
				do{
					SerialCom.Send(writeData, (uint)(3 + readedBytes));
					rslt = SerialCom.Recive(ref readData);
					// A reply counts as bad when it is not 3 bytes long, when byte 1 is 128 or
					// above, or when byte 2 is 255.
					if (rslt != 3 || readData[1]>=128 || readData[2] == 255) {
						fail_cnt ++;
					}else{
						fail_cnt = 0;
					}
					if(fail_cnt >= 3){
						finishTransmition();
						fs.Close();
						Console.WriteLine();
						Console.WriteLine("Software download error!");
						return;
					}
				}while(fail_cnt > 0 && fail_cnt < 3);
				Console.Write(".");
			}
			fs.Close();
			
			Console.WriteLine();
			
			
			Console.WriteLine("Default values downloading");
			try{
				fs = new FileStream(defvalsFileName, FileMode.Open);
				fi = new FileInfo(defvalsFileName);
			}catch(Exception){
				finishTransmition();
				Console.WriteLine("Can't find default values file!");
				return;
			}
			
			writeData[0] = devAddr;
			writeData[1] = 127;
			// Sub-code 2 opens the default-values section; the chunks that follow use the same
			// sub-code 1 packet as the program.
			writeData[2] = 2;
			SerialCom.Send(writeData, 3);
			rslt = SerialCom.Recive(ref readData);
			if (rslt != 3 || readData[1]>=128) {
				finishTransmition();
				fs.Close();
				Console.WriteLine("Can't set default values download mode on device!");
				return;
			}
			
			totalBytes = 0;
			fail_cnt = 0;
			while (totalBytes < fi.Length) {
				writeData[0] = devAddr;
				writeData[1] = 127;
				writeData[2] = 1;
				int readedBytes = fs.Read(writeData, 3, 256);
				totalBytes += readedBytes;
				
				do{
					SerialCom.Send(writeData, (uint)(3 + readedBytes));
					rslt = SerialCom.Recive(ref readData);
					if (rslt != 3 || readData[1]>=128 || readData[2] == 255) {
						fail_cnt ++;
					}else{
						fail_cnt = 0;
					}
					if(fail_cnt >= 3){
						finishTransmition();
						fs.Close();
						Console.WriteLine();
						Console.WriteLine("Default values download error!");
						return;
					}
				}while(fail_cnt > 0 && fail_cnt < 3);
				Console.Write(".");
			}
			fs.Close();
			
			Console.WriteLine();
			
			
			
			Console.WriteLine("Alarms downloading");
			try{
				fs = new FileStream(alarmFileName, FileMode.Open);
				fi = new FileInfo(alarmFileName);
			}catch(Exception){
				finishTransmition();
				Console.WriteLine("Can't find alarm file!");
				return;
			}
			// An empty alarm file skips only this section; the close command below is still sent.
			if(fi.Length == 0){
				fs.Close();
			}else{
				writeData[0] = devAddr;
				writeData[1] = 127;
				writeData[2] = 3;
				SerialCom.Send(writeData, 3);
				rslt = SerialCom.Recive(ref readData);
				if (rslt != 3 || readData[1]>=128) {
					finishTransmition();
					fs.Close();
					Console.WriteLine("Can't set alarms download mode on device!");
					return;
				}
				
				totalBytes = 0;
				fail_cnt = 0;
				while (totalBytes < fi.Length) {
					writeData[0] = devAddr;
					writeData[1] = 127;
					writeData[2] = 1;
					int readedBytes = fs.Read(writeData, 3, 256);
					totalBytes += readedBytes;
					
					do{
						SerialCom.Send(writeData, (uint)(3 + readedBytes));
						rslt = SerialCom.Recive(ref readData);
						if (rslt != 3 || readData[1]>=128 || readData[2] == 255) {
							fail_cnt ++;
						}else{
							fail_cnt = 0;
						}
						if(fail_cnt >= 3){
							finishTransmition();
							fs.Close();
							Console.WriteLine();
							Console.WriteLine("Menu download error!");
							return;
						}
					}while(fail_cnt > 0 && fail_cnt < 3);
					Console.Write(".");
				}
				fs.Close();
				
				Console.WriteLine();
				
			}
			
			
			writeData[0] = devAddr;
			writeData[1] = 127;
			// Sub-code 4 closes the combined default-values and alarms stage, so it runs even when
			// the alarm section was skipped.
			writeData[2] = 4;
			SerialCom.Send(writeData, 3);
			rslt = SerialCom.Recive(ref readData);
			if (rslt != 3 || readData[1]>=128) {
				finishTransmition();
				Console.WriteLine("Can't finish default values download!\nPlease try again.");
				return;
			}
			
			
			Console.WriteLine("Variables description downloading");
			try{
				fs = new FileStream(regsFileName, FileMode.Open);
				fi = new FileInfo(regsFileName);
			}catch(Exception){
				finishTransmition();
				Console.WriteLine("Can't find variables description file!");
				return;
			}
			if(fi.Length == 0){
				fs.Close();
			}else{
				writeData[0] = devAddr;
				writeData[1] = 127;
				// Sub-code 5 opens the variables-description section, with the same lock check and
				// unlock handshake as program download mode.
				writeData[2] = 5;
				SerialCom.Send(writeData, 3);
				rslt = SerialCom.Recive(ref readData);
				if (rslt != 3 || (readData[1]>=128 && readData[2] != 4)) {
					finishTransmition();
					fs.Close();
					Console.WriteLine("Can't set variables descriptions download mode on device!");
					return;
				}
				if(readData[1]>128 && readData[2] == 4){
					// The stored password is tried only when the user has not already typed one in
					// this run.
					if(devPass == null && pass != null){
						writeData[0] = devAddr;
						writeData[1] = 127;
						writeData[2] = 15;
						for (cnt = 0; cnt < pass.Length && cnt < 8; cnt++) {
							writeData[cnt + 3] = (byte)pass[cnt];
						}
						for (; cnt < 8; cnt++) {
							writeData[cnt + 3] = 0;
						}
						SerialCom.Send(writeData, 3 + 8);
						rslt = SerialCom.Recive(ref readData);
						if (rslt != 3 || (readData[1]>=128 && readData[2]!=3)) {
							finishTransmition();
							fs.Close();
							Console.WriteLine("Can't set variables descriptions download mode on device!");
							return;
						}
						// Unlocked: variables descriptions download mode is requested again.
						if (readData[1] < 128) {
							writeData[2] = 5;
							SerialCom.Send(writeData, 3);
							rslt = SerialCom.Recive(ref readData);
							if (rslt != 3 || (readData[1]>=128)) {
								finishTransmition();
								fs.Close();
								Console.WriteLine("Can't set variables descriptions download mode on device!");
								return;
							}
						}
					}
					if(readData[1]>128 && (readData[2] == 4 || readData[2] == 3)){
						writeData[0] = devAddr;
						writeData[1] = 127;
						writeData[2] = 15;
						// The user is asked here when no password was typed earlier in this run.
						if(devPass == null){
							devPass = "";
							Console.Write("Enter password:");
							int tmpInt;
							do{
								tmpInt = Console.Read();
								if (tmpInt != 13 && tmpInt != -1) {
									devPass += (char)tmpInt;
								}
							}while(tmpInt != 13 && tmpInt != -1);
						}
						for (cnt = 0; cnt < devPass.Length && cnt < 8; cnt++) {
							writeData[cnt + 3] = (byte)devPass[cnt];
						}
						for (; cnt < 8; cnt++) {
							writeData[cnt + 3] = 0;
						}
						SerialCom.Send(writeData, 3 + 8);
						rslt = SerialCom.Recive(ref readData);
						if (rslt != 3 || (readData[1]>=128)) {
							finishTransmition();
							fs.Close();
							Console.WriteLine("Can't set variables descriptions download mode on device!\nProbably password is incorrect.");
							return;
						}
						
						writeData[0] = devAddr;
						writeData[1] = 127;
						writeData[2] = 5;
						SerialCom.Send(writeData, 3);
						rslt = SerialCom.Recive(ref readData);
						if (rslt != 3 || (readData[1]>=128)) {
							finishTransmition();
							fs.Close();
							Console.WriteLine("Can't set variables descriptions download mode on device!");
							return;
						}
					}
				}
				totalBytes = 0;
				fail_cnt = 0;
				while (totalBytes < fi.Length) {
					writeData[0] = devAddr;
					writeData[1] = 127;
					writeData[2] = 1;
					int readedBytes = fs.Read(writeData, 3, 256);
					totalBytes += readedBytes;
					
					do{
						SerialCom.Send(writeData, (uint)(3 + readedBytes));
						rslt = SerialCom.Recive(ref readData);
						if (rslt != 3 || readData[1]>=128 || readData[2] == 255) {
							fail_cnt ++;
						}else{
							fail_cnt = 0;
						}
						if(fail_cnt >= 3){
							finishTransmition();
							fs.Close();
							Console.WriteLine();
							Console.WriteLine("Variables descriptions download error!");
							return;
						}
					}while(fail_cnt > 0 && fail_cnt < 3);
					Console.Write(".");
				}
				fs.Close();
				
				Console.WriteLine();
				
				// Sub-code 6 closes the variables-description section; it is sent only when the
				// file was not empty.
				writeData[0] = devAddr;
				writeData[1] = 127;
				writeData[2] = 6;
				SerialCom.Send(writeData, 3);
				rslt = SerialCom.Recive(ref readData);
				if (rslt != 3 || readData[1]>=128) {
					finishTransmition();
					Console.WriteLine("Can't finish variables descriptions download!\nPlease try again.");
					return;
				}
			}
			
			Console.WriteLine("Controller menu downloading");
			try{
				fs = new FileStream(menuFileName, FileMode.Open);
				fi = new FileInfo(menuFileName);
			}catch(Exception){
				finishTransmition();
				Console.WriteLine("Can't find menu file!\nPlease compile project first.");
				return;
			}
			if(fi.Length == 0){
				fs.Close();
			}else{
				writeData[0] = devAddr;
				writeData[1] = 127;
				// Sub-code 7 opens the menu section and sub-code 8 closes it, both skipped for an
				// empty file.
				writeData[2] = 7;
				SerialCom.Send(writeData, 3);
				rslt = SerialCom.Recive(ref readData);
				if (rslt != 3 || readData[1]>=128) {
					finishTransmition();
					fs.Close();
					Console.WriteLine("Can't set menu download mode on device!");
					return;
				}
				
				totalBytes = 0;
				fail_cnt = 0;
				while (totalBytes < fi.Length) {
					writeData[0] = devAddr;
					writeData[1] = 127;
					writeData[2] = 1;
					int readedBytes = fs.Read(writeData, 3, 256);
					totalBytes += readedBytes;
					
					do{
						SerialCom.Send(writeData, (uint)(3 + readedBytes));
						rslt = SerialCom.Recive(ref readData);
						if (rslt != 3 || readData[1]>=128 || readData[2] == 255) {
							fail_cnt ++;
						}else{
							fail_cnt = 0;
						}
						if(fail_cnt >= 3){
							finishTransmition();
							fs.Close();
							Console.WriteLine();
							Console.WriteLine("Menu download error!");
							return;
						}
					}while(fail_cnt > 0 && fail_cnt < 3);
					Console.Write(".");
				}
				fs.Close();
				
				Console.WriteLine();
				
				writeData[0] = devAddr;
				writeData[1] = 127;
				writeData[2] = 8;
				SerialCom.Send(writeData, 3);
				rslt = SerialCom.Recive(ref readData);
				if (rslt != 3 || readData[1]>=128) {
					finishTransmition();
					Console.WriteLine("Can't finish download!\nPlease try again.");
					return;
				}
			}
			
			
			//		write password to device
			if (pass != null) {
				fail_cnt = 0;
				writeData[0] = devAddr;
				writeData[1] = 127;
				writeData[2] = 14;
				for (cnt = 0; cnt < pass.Length && cnt < 8; cnt++) {
					writeData[cnt + 3] = (byte)pass[cnt];
				}
				for (; cnt < 8; cnt++) {
					writeData[cnt + 3] = 0;
				}
				do {
					SerialCom.Send(writeData, 3 + 8);
					rslt = SerialCom.Recive(ref readData);
					if (rslt != 3 || (readData[1]>=128)) {
						fail_cnt++;
					}else{
						fail_cnt = 0;
					}
					if(fail_cnt >= 3){
						finishTransmition();
						fs.Close();
						Console.WriteLine("Password set error!");
						return;
					}
				} while (fail_cnt>0 && fail_cnt<3);
			}
			// ***** end password
			
			//	write software version to device
			Console.WriteLine("Write software information");
			
			// A missing version file is not an error; zeros are sent in its place.
			try{
				fs = new FileStream(versionFileName, FileMode.Open);
			}catch(Exception){
				fs = null;
			}
			if(fs != null){
				// Up to 16 bytes of version.hex fill bytes 2..17; a short file is zero-padded and
				// with no file they are zeroed.
				Array.Clear(writeData, 2, 16);
				fs.Read(writeData, 2, 16);
				fs.Close();
			}else{
				for(cnt=0; cnt<16; cnt++){
					writeData[2+cnt] = 0;
				}
			}
			// Command 125 carries 16 bytes of version data after the 2-byte header, 18 bytes in
			// all; success is a 2-byte reply that echoes 125.
			writeData[0] = devAddr;
			writeData[1] = 125;
			
			SerialCom.Send(writeData, 18);
			rslt = SerialCom.Recive(ref readData);
			if (rslt != 2 || readData[1]!=125) {
				finishTransmition();
				Console.WriteLine("Can't save software version info!\nPlease try again.");
				return;
			}
			
			
			finishTransmition();
			
			Console.WriteLine("Software download completed.");
			
		}
		
		/// <summary>
		/// Ends the session. Older devices are sent rate index 2 (9600 in MainClass.Boudrate), and
		/// the port is reopened at 9600 to probe. Exceptions are printed rather than thrown,
		/// because callers return right after calling it.
		/// </summary>
		private void finishTransmition(){
			try{
				if(oldDevice){
					bool finished = false;
					// Up to three tries. Each one sends the switch command at the working rate,
					// then probes at 9600 with the identity query.
					for(int i = 0; i < 3 && finished==false; i++){
						byte[] writeBytes = new byte[265];
						writeBytes[0] = devAddr;
						writeBytes[1] = 126;
						writeBytes[2] = 2;
						SerialCom.Send(writeBytes, 3);
						SerialCom.Close();
						SerialCom.Open(comPort, localAddr, remoteAddr, port, isServer, 9600, comDelay);
						
						writeBytes[0] = devAddr;
						writeBytes[1] = 0x11;
						SerialCom.Send(writeBytes, 2);
						uint testrslt = SerialCom.Recive(ref writeBytes);
						
						SerialCom.Close();
						// Success needs an 18-byte reply that echoes 0x11. Otherwise the port is
						// reopened at the working rate so that the next try's switch command is
						// sent at the rate the device still uses.
						if(testrslt == 18 && writeBytes[1] == 0x11){
							finished = true;
						}else{
							SerialCom.Open(comPort, localAddr, remoteAddr, port, isServer, MainClass.Boudrate[comSpeed], comDelay);
						}
					}
					SerialCom.Close();
				}else{
					SerialCom.Close();
				}
			}catch(Exception xcp){
				Console.WriteLine(xcp.Message);
			}
		}
	}
}
