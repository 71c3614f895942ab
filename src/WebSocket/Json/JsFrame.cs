/*
 * JSON frame exchanged over the WebSocket. It carries a command number cmd and a status st, plus
 * optional objects for the download interface, identifier code, Guardus reader, software version
 * and server endpoint. ToString turns the frame into its text with Json.NET.
 */
using Newtonsoft.Json;

namespace WebSocket.Json
{
	/// <summary>
	/// Frame JSON trocado com o website; campos nulos nao sao enviados
	/// </summary>
	public class JsFrame
	{
		public int cmd;
		public int st;
		public JsDownloadInterface iface;
		public JsIdentifier identifier;
		public JsReader reader;
		public string version;
		public JsServer server;

		public JsFrame()
		{
		}

		public JsFrame(int cmd, int st)
		{
			this.cmd = cmd;
			this.st = st;
		}

		public override string ToString()
		{
			// cmd and st are ints, so they are always written, even when 0, and only reference
			// fields left null are dropped; new JsFrame(7, 0) gives {"cmd":7,"st":0}.
			return JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
		}
	}

	public class JsDownloadInterface
	{
		public int type;
		public int port;
		public bool irSupport;
	}

	public class JsIdentifier
	{
		public string code;

		public JsIdentifier(string code)
		{
			this.code = code;
		}
	}

	public class JsReader
	{
		public int model;
		public string serialNumber;
		public string firmwareVersion;

		public JsReader(int model, string serialNumber, string firmwareVersion)
		{
			this.model = model;
			this.serialNumber = serialNumber;
			this.firmwareVersion = firmwareVersion;
		}
	}

	public class JsServer
	{
		public string address;
		public int port;
	}
}
