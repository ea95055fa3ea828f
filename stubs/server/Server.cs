// Stand-in for the server program that hosts the WorkflowEngine in the product, which is not here.
//   server.exe <port> [settings file]
// Listens on 127.0.0.1:<port>: publishes a SearchEngine at WorkflowEngine/SearchEngine.SOAP and, through
// WorkflowRunner.Start(), the WorkflowRunner at WorkflowRunner.SOAP, over an HttpChannel, and serves the
// stand-in installer at WorkflowEngine/setup.exe. It runs in an application domain of its own whose settings
// are the given file (server.exe.config by default; Grid.config runs the distributed workflows on grid nodes).
// Server.BinaryChannel is the channel of both ends (the example's client and grid node use it too): the binary
// formatter, since the SOAP formatter refuses generic types and, under Mono, DateTime fields; and, since
// Mono's HTTP client holds a connection until a response is read to its end, which the binary formatter
// does not do, every response is read whole before it is handed on.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using ABI.ProteinPilot.WorkflowEngine;

public static class Server
{
	static void Main(string[] args)
	{
		AppDomainSetup setup = new AppDomainSetup
		{
			ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
			ConfigurationFile = args.Length > 1 ? args[1] : AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
		};
		AppDomain server = AppDomain.CreateDomain("WorkflowEngine server", null, setup);
		server.SetData("port", int.Parse(args[0]));
		server.DoCallBack(Serve);
	}

	/// <summary>
	/// An HttpChannel on the port (0: a client channel only) with the binary formatter at both ends.
	/// </summary>
	public static HttpChannel BinaryChannel(int port)
	{
		return new HttpChannel(new Hashtable { ["port"] = port, ["bindTo"] = "127.0.0.1", ["name"] = "" },
			new BinaryClientFormatterSinkProvider { Next = new WholeResponseSinkProvider() },
			new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
	}

	class WholeResponseSinkProvider : IClientChannelSinkProvider
	{
		public IClientChannelSinkProvider Next { get; set; }

		public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
		{
			return new WholeResponseSink(Next.CreateSink(channel, url, remoteChannelData));
		}
	}

	class WholeResponseSink : IClientChannelSink
	{
		readonly IClientChannelSink _next;

		public WholeResponseSink(IClientChannelSink next)
		{
			_next = next;
		}

		public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			Stream response;
			_next.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out response);
			MemoryStream whole = new MemoryStream();
			response.CopyTo(whole);
			response.Close();
			whole.Position = 0;
			responseStream = whole;
		}

		public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
		{
			_next.AsyncProcessRequest(sinkStack, msg, headers, stream);
		}

		public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
		{
			sinkStack.AsyncProcessResponse(headers, stream);
		}

		public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
		{
			return _next.GetRequestStream(msg, headers);
		}

		public IClientChannelSink NextChannelSink
		{
			get { return _next; }
		}

		public IDictionary Properties
		{
			get { return null; }
		}
	}

	static void Serve()
	{
		int port = (int)AppDomain.CurrentDomain.GetData("port");
		Directory.CreateDirectory(System.Configuration.ConfigurationManager.AppSettings["WorkingDirectory"]);
		ChannelServices.RegisterChannel(BinaryChannel(port), false);
		RemotingServices.Marshal(SearchEngine.CreateLocal(), "WorkflowEngine/SearchEngine.SOAP");
		WorkflowRunner.Start();

		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/WorkflowEngine/setup.exe/");
		listener.Start();
		Console.WriteLine("Serving http://127.0.0.1:" + port + "/WorkflowEngine/");
		while (true)
		{
			HttpListenerContext context = listener.GetContext();
			byte[] installer = File.ReadAllBytes(AppDomain.CurrentDomain.BaseDirectory + "setup.exe");
			context.Response.OutputStream.Write(installer, 0, installer.Length);
			context.Response.Close();
		}
	}
}
