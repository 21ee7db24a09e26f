/*
 * Opens one serial port per name, each built from the current settings when the manager is
 * constructed, and relays received bytes through a single NewSerialDataRecieved event whose sender
 * is the port that read them. The constructor creates and wires every port but opens none.
 * StartListening opens ports, reporting names that fail, and StopListening closes them while
 * keeping them in the dictionary. Dispose detaches handlers, closes and disposes each port and
 * empties the dictionary, so later start or stop calls find no ports.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO.Ports;
using System.Linq;

namespace Cytanor.Com.Serial {
	public class SerialPortManager : IDisposable
	{
		/// <summary>
		/// Keyed by port name, so a duplicate name in the constructor's collection makes
		/// Dictionary.Add throw.
		/// </summary>
		private Dictionary<string, SerialPort> m_serialPortList = null;

		/// <summary>
		/// Copied into each port's ReceivedBytesThreshold only when the port is created, so
		/// changing it later leaves existing ports unchanged.
		/// </summary>
		public int  byteThreadHold  { get; set; }
		
		private SerialSettings m_currentSerialSettings = new SerialSettings();
		
		/// <summary>
		/// Takes the names the system reports at this moment; ports that appear later are not
		/// managed.
		/// </summary>
		public SerialPortManager() : this(SerialPort.GetPortNames())
		{
		}

		public SerialPortManager(ICollection<string> portNames)
		{
			byteThreadHold = Config.Get<int>("byteThreadHold", 12);
			m_currentSerialSettings.PortNameCollection = portNames.ToArray();

			m_serialPortList = new Dictionary<string, SerialPort>();

			// Ports get the baud rate, parity, data bits and stop bits held by the settings at
			// this point.
			foreach (string key in m_currentSerialSettings.PortNameCollection)
			{
				m_serialPortList.Add(key, CreateNewPort(key, byteThreadHold));
			}
		}

		~SerialPortManager()
		{
			Dispose(false);
		}


		public event EventHandler<SerialDataEventArgs> NewSerialDataRecieved;

		public SerialSettings CurrentSerialSettings
		{
			get { return m_currentSerialSettings; }
			// Replacing the settings rebuilds no port, because CreateNewPort runs only from the
			// constructor.
			set { m_currentSerialSettings = value; }
		}

		private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			SerialPort sp = (SerialPort)sender;
			
			int bytes = sp.BytesToRead;
			
			byte[] buffer = new byte[bytes];
			sp.Read(buffer, 0, bytes);
			
			// Each event carries exactly the bytes counted on entry. Anything that arrives after
			// that count stays buffered for the next event.

			if (NewSerialDataRecieved != null)
			{
				// DataReceived is raised on a secondary thread, so subscribers run there rather
				// than on the caller's thread.
				NewSerialDataRecieved(sp, new SerialDataEventArgs(buffer));
			}
		}
		public List<string> StartListening()
		{
			List<string> exceptions = new List<string>();

			foreach (string portName in m_serialPortList.Keys)
			{
				try{
					StartListening(portName);
				}catch(Exception){
					// A port that fails to open is recorded by name and the loop goes on with the
					// rest.
					exceptions.Add(portName);
				}
			}

			return exceptions;
		}

		public void StartListening(string portName)
		{
			if (!m_serialPortList.ContainsKey(portName)){
				return;
			}

			SerialPort sp = m_serialPortList[portName];
			if (sp == null){
				return;
			}

			// Closing first lets an already open port be reopened, and DiscardInBuffer then drops
			// bytes left from before the reopen.
			sp.Close();

			sp.Open();
			sp.DiscardInBuffer();
		}

		private SerialPort CreateNewPort(string portName, int byteThreadHold = 12)
		{	
			SerialPort sp = new SerialPort(portName,
				m_currentSerialSettings.BaudRate,
				m_currentSerialSettings.Parity,
				m_currentSerialSettings.DataBits,
				m_currentSerialSettings.StopBits);
			sp.ReceivedBytesThreshold = byteThreadHold;
			sp.DataReceived += new SerialDataReceivedEventHandler(_serialPort_DataReceived);

			return sp;
		}

		public void StopListening()
		{
			foreach (string portName in m_serialPortList.Keys){
				StopListening(portName);
			}
		}

		public void StopListening(string portName)
		{
			if (!m_serialPortList.ContainsKey(portName)){
				return;
			}

			SerialPort sp = m_serialPortList[portName];

			if (sp != null){
				sp.Close();
			}
		}

		public void Dispose()
		{
			// Clearing subscribers first means any DataReceived still firing during teardown
			// raises nothing.
			NewSerialDataRecieved = null;
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool disposing)
		{
			foreach (SerialPort sp in m_serialPortList.Values){
				if (sp != null){
					// From the finalizer the handler stays attached and only the ports are closed
					// and disposed.
					if (disposing){
						sp.DataReceived -= new SerialDataReceivedEventHandler(_serialPort_DataReceived);
					}

					if (sp.IsOpen){
						sp.DiscardInBuffer();
					}
					sp.Close();
					sp.Dispose();
				}
			}
			m_serialPortList.Clear();

		}

	}

}
