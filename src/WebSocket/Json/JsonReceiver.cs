using System;
using Newtonsoft.Json;

namespace WebSocket.Json
{
	/// <summary>
	/// Converte as mensagens de uma conexao em JsFrame e envia JsFrame como texto JSON
	/// </summary>
	public class JsonReceiver
	{
		private WebSocketComm m_webSocketComm;

		public event EventHandler OnFrameReceived;

		public class JsonReceiverArg : EventArgs
		{
			public JsFrame JsFrame { get; private set; }

			public JsonReceiverArg(JsFrame jsFrame)
			{
				JsFrame = jsFrame;
			}
		}

		public JsonReceiver(WebSocketComm webSocketComm)
		{
			m_webSocketComm = webSocketComm;
			if (webSocketComm != null)
			{
				webSocketComm.JsonReceiver = this;
			}
		}

		public virtual void SendJson(JsFrame json)
		{
			m_webSocketComm.Send(json.ToString());
		}

		internal void Receive(string text)
		{
			JsFrame jFrame;
			try
			{
				jFrame = JsonConvert.DeserializeObject<JsFrame>(text);
			}
			catch (JsonException)
			{
				// Mensagem que nao e um JsFrame
				return;
			}
			if (jFrame != null && OnFrameReceived != null)
			{
				OnFrameReceived(this, new JsonReceiverArg(jFrame));
			}
		}
	}
}
