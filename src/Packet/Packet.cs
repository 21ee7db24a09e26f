/*
 * Defines network message classes on top of PacketNew, each giving the base its command constant
 * or raw bytes and, where it carries data, an IO override that visits its fields in a fixed order.
 * PacketNewLed adds a session and version after the base header, UID_TOKEN holds two longs, and
 * RecordVideoUtil wraps a native recording library. Properties such as svr_time, reason and
 * zipMethod are typed views over the raw fields that IO actually handles. RecordVideoUtil does
 * nothing until Init runs, and each start or stop reconnects through EstablishConnection when
 * needed.
 */
using System;

namespace Cytanor.Com.Packet
{
	// 0x00001
	public class PK_KEEPALIVE : PacketNew
	{
		public const uint CMD = 0x00001;

		public PK_KEEPALIVE() : base(CMD) { }
		public PK_KEEPALIVE(byte[] data) : base(data) { }
	}

	// 0x10001
	public class PK_CLIENT_LOGIN : PacketNew
	{
		public const uint CMD = 0x10001;

		public string name;
		public byte[] sig;
		public uint ver;

		public PK_CLIENT_LOGIN() : base(CMD) { }
		public PK_CLIENT_LOGIN(byte[] data) : base(data) { }

		/// <summary>
		/// The sequence of IO calls is the field layout this class exposes to the base: name with a
		/// size of 30, then sig with 16, then ver. Moving a call shifts where every later field is
		/// handled.
		/// </summary>
		protected override void IO()
		{
			IO(ref this.name, 30);
			IO(ref this.sig, 16);
			IO(ref this.ver);
		}
	}

	// 0x20001
	public class PK_CLIENT_LOGIN_R : PacketNew
	{
		public const uint CMD = 0x20001;
		public const int _VL_PRODUCTID = 10;

		public uint code;
		public UID_TOKEN token;
		/// <summary>
		/// Raw server time, kept as the long that IO handles; svr_time converts it to or from
		/// DateTime through the PacketNew helpers on each access.
		/// </summary>
		long m_svr_time;
		public DateTime svr_time
		{
			get { return PacketNew.Int64ToDateTime(m_svr_time); }
			set { m_svr_time = PacketNew.DateTimeToInt64(value); }
		}
		public uint user_flag;
		public string productid;
		public string username;

		public PK_CLIENT_LOGIN_R() : base(CMD) { }
		public PK_CLIENT_LOGIN_R(byte[] data) : base(data) { }

		protected override void IO()
		{
			IO(ref this.code);
			IO(ref this.token);
			IO(ref this.m_svr_time);
			IO(ref this.user_flag);
			IO(ref this.productid, _VL_PRODUCTID);
			IO(ref this.username, 30);
		}
	}

	// 0x2000F
	public class PK_CLIENT_INFO : PacketNew
	{
		public const uint CMD = 0x2000F;
		public const int RESERVED_NUM = 8;

		public byte[] reserved;
		public double account;
		public string nickname;
		public byte gender;
		public int gameConfig;

		public PK_CLIENT_INFO() : base(CMD) { }
		public PK_CLIENT_INFO(byte[] data) : base(data) { }

		protected override void IO()
		{
			IO(ref this.reserved, RESERVED_NUM);
			IO(ref this.account);
			IO(ref this.nickname, 16);
			IO(ref this.gender);
			IO(ref this.gameConfig);
		}
	}

	// 0x10015
	public class PK_CLIENT_DISCONN : PacketNew
	{
		public const uint CMD = 0x10015; 

		public UID_TOKEN token;
		public PK_CLIENT_DISCONN() : base(CMD) { }
		public PK_CLIENT_DISCONN(byte[] data) : base(data) { }

		protected override void IO()
		{
			IO(ref this.token);
		}
	}

	public class PK_CLIENT_RESULT : PacketNew
	{
		public const uint CMD = 0x61999;

		public uint cmdRequest;
		public C.ERR code;

		public PK_CLIENT_RESULT() : base(CMD) { }
		public PK_CLIENT_RESULT(byte[] data) : base(data) { }
		protected override void IO()
		{
			IO(ref this.cmdRequest);
			// A ref to the enum field cannot be passed where a uint is expected, so the value goes
			// through a uint local and is cast back, picking up whatever IO left in it.
			uint code = (uint)this.code;
			IO(ref code);
			this.code = (C.ERR)code;
		}
		
	}

	// 0x20046
	public class PK_NOTIFY_KICKOUT: PacketNew
	{
		public enum Reason: int
		{
			OtherLogin = 0,
			Operator = 1,
			Inactive = 2,

		}
		public const uint CMD = 0x20046;

		/// <summary>
		/// Held as one byte for IO; the setter truncates the Reason value to a byte, which still
		/// fits the defined values 0 to 2.
		/// </summary>
		byte m_reason;
		public Reason reason 
		{
			get { return (Reason)m_reason; }
			set { this.m_reason = (byte)value; }
		}

		public PK_NOTIFY_KICKOUT() : base(CMD) { }
		public PK_NOTIFY_KICKOUT(byte[] data) : base(data) { }

		protected override void IO()
		{
			IO(ref this.m_reason);
		}
	}

	public class PK_ZIP : PacketNew
	{
		public const uint CMD = 0x10071;

		byte m_zipMethod;
		public uint zipCMD;
		public uint unzipSize;
		public uint zipSize;
		public byte[] buffer;

		public C.ZIP_METHOD zipMethod
		{
			get { return (C.ZIP_METHOD)this.m_zipMethod; }
			set { this.m_zipMethod = (byte)value; }
		}

		/// <summary>
		/// Passes the compressed buffer and the method byte, read as C.ZIP_METHOD, to
		/// Compressor.Decompress and returns its success flag; output arrives through
		/// decompressBuffer.
		/// </summary>
		public bool GetDecompressBuffer(ref byte[] decompressBuffer)
		{

			return Compressor.Decompress(buffer, ref decompressBuffer, zipMethod);
		}
		public PK_ZIP() : base(CMD) { }
		public PK_ZIP(byte[] data) : base(data) { }

		protected override void IO()
		{
			IO(ref this.m_zipMethod);
			IO(ref this.zipCMD);
			IO(ref this.unzipSize);
			IO(ref this.zipSize);
			// zipSize is handled before this call, so its value is ready to serve as the buffer
			// size; for example, a zipSize of 512 passes 512 here.
			IO(ref this.buffer, (int)this.zipSize);
		}
	}

}

namespace Cytanor.Com
{
	public class PacketNewLed : PacketNew
	{
		public ushort session;
		public ushort ver;

		/// <summary>
		/// The base header fields come first, then session and ver, so in every subclass's header
		/// these two follow the base fields.
		/// </summary>
		protected override void IOHeader()
		{
			base.IOHeader();
			IO(ref session);
			IO(ref ver);
		}

		public PacketNewLed(uint CMD) : base(CMD) { }
		public PacketNewLed(byte[] data) : base(data) { }
	}
	public class UID_TOKEN
	{

		public long[] val;

		public UID_TOKEN() { this.val = new long[2];  }
		/// <summary>
		/// Reads the first 16 bytes as two longs at offsets 0 and 8 in the machine's byte order; an
		/// array shorter than 16 bytes makes BitConverter throw.
		/// </summary>
		public UID_TOKEN(byte[] bytes) : this() { this.val[0] = System.BitConverter.ToInt64(bytes, 0); this.val[1] = System.BitConverter.ToInt64(bytes, 8); }

		

	}

	public static class RecordVideoUtil
	{
		static string m_url;
		static string m_stream;


		[System.Runtime.InteropServices.DllImport("RecordAPI_CS.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int ConnectServer(string strUrl);

		[System.Runtime.InteropServices.DllImport("RecordAPI_CS.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int DisConnect();

		[System.Runtime.InteropServices.DllImport("RecordAPI_CS.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int StartRecordParams(string strStreamName, string strRecordName, int nRecordSecond);

		[System.Runtime.InteropServices.DllImport("RecordAPI_CS.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int StopRecord(string strRecordName);

		[System.Runtime.InteropServices.DllImport("RecordAPI_CS.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int GetConnStatus();

		static bool m_isInit = false;


		public static string url { get { return m_url; } }
		public static string stream { get { return m_stream; } }
		public static bool isInitialized { get { return m_isInit; } }
		/// <summary>
		/// This defaults to false, so StartRecording and StopRecording return at once until Init or
		/// a caller sets it. Setting it true without Init leads to the not-initialized exception.
		/// </summary>
		public static bool enabled { get; set; }

		public static void Init(string url, string stream)
		{
			m_url = url;
			m_stream = stream;
			m_isInit = true;
			enabled = true;
		}
		
		public static void StartRecording(string gameCode)
		{
			if (!enabled) return;
			
			try
			{
				Log.Print("Start recording {0}", gameCode);
				EstablishConnection();
				// Records the configured stream under the game code as its name, passing 600 as
				// nRecordSecond; the native return code is not checked.
				StartRecordParams(RecordVideoUtil.stream, gameCode, 600);
			}
			catch(Exception e)
			{
				throw e;
			}
		}
		public static void StopRecording(string gameCode)
		{
			if (!enabled) return;
			try
			{
				Log.Print("Stop recording {0}", gameCode);
				EstablishConnection();
				StopRecord(gameCode);
			}
			catch (Exception e)
			{
				throw e;
			}
		}
		static int S_FALSE = 1;
		static void EstablishConnection()
		{
			if (!isInitialized)
			{
				throw new Exception("RecordVideoUtil is not yet initialized.");
			}
			// Connects only when the status equals S_FALSE, then queries the status again, so a
			// failed ConnectServer becomes an exception naming the url.
			int ret = GetConnStatus();
			if (RecordVideoUtil.S_FALSE == ret)
			{
				ConnectServer(RecordVideoUtil.url);
			}
			if (RecordVideoUtil.S_FALSE == GetConnStatus())
			{
				throw new Exception(string.Format("Cannot Connect to Video Server. (url = {0})", url));
			}
		}
	}
}
