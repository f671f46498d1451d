using System;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AutoUpdate
{
	
	/// <summary>
	/// The link to the controller: a serial port (COMx, a device path or the USB cable), a TCP
	/// connection or UDP. Frames are Modbus RTU: Send appends the CRC-16, Recive checks and strips
	/// it.
	/// </summary>
	public static class SerialCom
	{
		
		// A reply ends when no byte came for this long.
		private const int QuietTime = 20;
		
		private static SerialPort serialPort;
		private static TcpClient tcpClient;
		private static UdpClient udpClient;
		private static IPEndPoint remoteEndPoint;
		private static Stream stream;
		private static int comDelay;
		
		/// <summary>
		/// Opens the link named by comPort (TCP, UDP, USB or a serial port name); false when it
		/// can't be opened.
		/// </summary>
		public static bool Open(string comPort, string localAddr, string remoteAddr, int port, bool isServer, uint speed, int comDelay){
			SerialCom.comDelay = comDelay;
			try{
				if(comPort == "TCP"){
					if(isServer){
						TcpListener listener = new TcpListener(Dns.GetHostAddresses(localAddr)[0], port);
						listener.Start();
						try{
							tcpClient = listener.AcceptTcpClient();
						}finally{
							listener.Stop();
						}
					}else{
						tcpClient = new TcpClient(remoteAddr, port);
					}
					stream = tcpClient.GetStream();
				}else if(comPort == "UDP"){
					udpClient = new UdpClient(new IPEndPoint(Dns.GetHostAddresses(localAddr)[0], port));
					remoteEndPoint = new IPEndPoint(Dns.GetHostAddresses(remoteAddr)[0], port);
				}else{
					if(comPort == "USB"){
						// The controller's USB cable is a USB serial adapter: the first one found.
						string[] ports = Directory.GetFiles("/dev", "ttyUSB*");
						if(ports.Length == 0){
							return false;
						}
						Array.Sort(ports, StringComparer.Ordinal);
						comPort = ports[0];
					}
					serialPort = new SerialPort(comPort, (int)speed, Parity.None, 8, StopBits.One);
					serialPort.Open();
					stream = serialPort.BaseStream;
				}
				return true;
			}catch(Exception){
				Close();
				return false;
			}
		}
		
		/// <summary>
		/// Sends the first length bytes of data followed by their CRC.
		/// </summary>
		public static void Send(byte[] data, uint length){
			byte[] frame = new byte[length + 2];
			Array.Copy(data, frame, length);
			ushort crc = Crc(frame, (int)length);
			frame[length] = (byte)crc;
			frame[length + 1] = (byte)(crc >> 8);
			if(udpClient != null){
				udpClient.Send(frame, frame.Length, remoteEndPoint);
			}else if(stream != null){
				stream.Write(frame, 0, frame.Length);
			}
		}
		
		/// <summary>
		/// Waits up to com_delay ms for a reply and reads it until the line goes quiet. Returns the
		/// frame's length without its CRC, copied into data; 0 for no reply or a bad CRC.
		/// </summary>
		public static uint Recive(ref byte[] data){
			byte[] frame = new byte[1024];
			int length = 0;
			try{
				DateTime end = DateTime.Now.AddMilliseconds(comDelay);
				while(Available() == 0){
					if(DateTime.Now >= end){
						return 0;
					}
					Thread.Sleep(1);
				}
				do{
					while(Available() > 0 && length < frame.Length){
						if(udpClient != null){
							IPEndPoint sender = null;
							byte[] datagram = udpClient.Receive(ref sender);
							int cnt = Math.Min(datagram.Length, frame.Length - length);
							Array.Copy(datagram, 0, frame, length, cnt);
							length += cnt;
						}else{
							length += stream.Read(frame, length, Math.Min(Available(), frame.Length - length));
						}
					}
					Thread.Sleep(QuietTime);
				}while(Available() > 0 && length < frame.Length);
			}catch(Exception){
				return 0;
			}
			if(length < 4 || Crc(frame, length - 2) != (frame[length - 2] | frame[length - 1] << 8)){
				return 0;
			}
			Array.Copy(frame, data, Math.Min(length - 2, data.Length));
			return (uint)(length - 2);
		}
		
		/// <summary>
		/// Closes whatever is open; a frame already sent still goes out.
		/// </summary>
		public static void Close(){
			try{
				if(serialPort != null){
					// The line stays quiet until the other end has taken the frame just sent and
					// seen it end, before the port closes or opens again.
					serialPort.BaseStream.Flush();
					Thread.Sleep(2 * QuietTime);
					serialPort.Close();
				}
				if(tcpClient != null){
					tcpClient.Close();
				}
				if(udpClient != null){
					udpClient.Close();
				}
			}catch(Exception){
			}
			serialPort = null;
			tcpClient = null;
			udpClient = null;
			stream = null;
		}
		
		private static int Available(){
			if(serialPort != null){
				return serialPort.BytesToRead;
			}else if(tcpClient != null){
				return tcpClient.Available;
			}else if(udpClient != null){
				return udpClient.Available;
			}
			return 0;
		}
		
		/// <summary>
		/// Modbus CRC-16: polynomial 0xA001, start 0xFFFF, sent low byte first.
		/// </summary>
		private static ushort Crc(byte[] data, int length){
			ushort crc = 0xFFFF;
			for(int i = 0; i < length; i++){
				crc ^= data[i];
				for(int bit = 0; bit < 8; bit++){
					if((crc & 1) != 0){
						crc = (ushort)((crc >> 1) ^ 0xA001);
					}else{
						crc = (ushort)(crc >> 1);
					}
				}
			}
			return crc;
		}
	}
}
