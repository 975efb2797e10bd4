/*
 * Two-way messaging between processes over .NET Remoting TCP channels. One base channel on
 * basePort exposes a ClientRegistrator, and each ClientListenerThread opens its own channel on an
 * OS-chosen port, where remote peers call Receiver.QueueMessage. InitiateClient registers with a
 * remote registrator, gets back that peer's listener endpoint, and files a Client under the
 * listener chosen by GetListener, which can add or drop listeners under the Balansing model.
 * Outgoing text goes from Client.Send into the listener's own send queue, then to
 * SendMessageProcessor, which calls the peer's Receiver with the local listener endpoint prefixed.
 * Incoming text is matched by that prefix to a Client and queued on the server itself as a
 * SendReceiveElement. Static owner fields tie the remoting-created objects back to the most
 * recently constructed TCPServer.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;


namespace Cylarel.Server
{
	public class TCPServer : QueueManager
	{


    #region Receiver class

    /// <summary>
    /// Remoting target published as TCPServer/Receiver and registered SingleCall, so every incoming
    /// call runs on a fresh instance; the server is therefore reached through a static field rather
    /// than instance state.
    /// </summary>
    class Receiver : MarshalByRefObject
    {
      /// <summary>
      /// Set by the TCPServer constructor and shared by all instances, so it points at the most
      /// recently constructed server.
      /// </summary>
      public static TCPServer owner;

      public Receiver()
      {
      }

      /// <summary>
      /// Prend un message en argument
      /// Search the client to assign it to the message
      /// To process later on by a forfeited thread
      /// This is the remote method
      /// </summary>
      /// <param name="message">
      /// the message to handle
      /// Format of the message:
      /// [SenderIP]:[SenderPort][space][message]
      /// [ReceiverIP]:[ReceiverPort][space][SenderIP]:[SenderPort][space][message]
      /// </param>
      public void QueueMessage(string message)
      {
        int space = message.IndexOf(" ");
        Logger.CommonWrite(LogLevel.DETAILED_TRACE, "TCPServer.MessageReceived", message);
        // A message with no space carries no sender key and is dropped without error.
        if (space >= 0)
        {
          string receiver = message.Substring(0, space);
          message = message.Substring(space + 1);
          // Finds which local listener holds a Client under that key; a sender never added through
          // AssignClient yields null, and the message is dropped.
          ClientListenerThread cListener = owner.GetListener(receiver);

          if (cListener != null)
          {
            Client cReceiver = cListener[receiver];
            // The body goes to the server's own queue, not to the listener's send queue, so the
            // server's processors handle it together with the Client it came from.
            if (cReceiver != null)
              owner.Enqueue(new SendReceiveElement(cReceiver, cListener, message));
          }
        }
      }

    }

    #endregion
    //-------------------------------------------------

    #region Client class
    public class Client
    {
      /// <summary>
      /// Endpoint of the remote peer's listener; its ToString form is the key used in
      /// ClientListenerThread.clients and in incoming message prefixes.
      /// </summary>
      private IPEndPoint listenEndPoint;
      private DateTime lastMessage;
      private ClientListenerThread listener;

      public Client(IPEndPoint endPoint)
      {
        listenEndPoint = endPoint;
      }

      public IPEndPoint ListenEndPoint
      {
        get
        {
          return listenEndPoint;
        }
      }

      public DateTime LastMessage
      {
        get
        {
          return lastMessage;
        }
        set
        {
          lastMessage = value;
        }
      }

      public ClientListenerThread Listener
      {
        set
        {
          listener = value;
        }
      }

      /// <summary>
      /// Needs Listener set first, which AssignClient does; the message is only queued here and is
      /// sent later by the listener's SendMessageProcessor.
      /// </summary>
      public void Send(string message)
      {
        listener.Enqueue(this, message);
      }


    }
    #endregion
    //-------------------------------------------------
    #region SendReceiveElement class
    public class SendReceiveElement
    {
      /// <summary>
      /// Carrier for one message: the peer Client, the local listener that owns it, and the text;
      /// used both for outgoing send queues and for the server's incoming queue.
      /// </summary>
      public Client client;
      public ClientListenerThread thread;
      public string message;
      public SendReceiveElement(Client client, ClientListenerThread thread, string message)
      {
        this.client = client;
        this.thread = thread;
        this.message = message;
      }

    }
    #endregion
    //-------------------------------------------------
    #region SendMessageProcessor class

    public class SendMessageProcessor : AbstractProcessor
    {

      public SendMessageProcessor(QueueManager queueManager, SortedList processors)
        : base(queueManager, processors)
      {
      }
      /// <summary>
      /// Prend un message en argument
      /// </summary>
      /// <param name="message">
      /// </param>
      public override void Process(object message)
      {
        // Items come from ClientListenerThread.Enqueue, so anything non-null is a
        // SendReceiveElement.
        if (message != null)
        {
          SendReceiveElement receiveElement = (SendReceiveElement)message;
          Send(receiveElement);
        }
      }
      private void Send(SendReceiveElement msg)
      {
        Logger.CommonWrite(LogLevel.DETAILED_TRACE, "TCPServer.SendMessage", msg.message, msg.client.ListenEndPoint.ToString());
        try
        {
          Receiver receiver = (Receiver)Activator.GetObject(typeof(Receiver), "tcp://" + msg.client.ListenEndPoint.ToString() + "/TCPServer/Receiver");
          // Prefixing this side's listener endpoint lets the peer's Receiver find the Client it
          // holds for this process.
          receiver.QueueMessage(msg.thread.PrepareMessage(msg.message));
        }
        catch (Exception e)
        {
          // Failures are logged and the message is dropped; there is no retry.
          Logger.CommonWrite(LogLevel.ERROR, e.Message);
        }

      }

    }
    #endregion
    //-------------------------------------------------
    #region ClientListenerThread class
    public class ClientListenerThread
    {

      /// <summary>
      /// Clients keyed by ListenEndPoint.ToString(); every access locks this list because Receiver
      /// lookups and sends arrive on other threads.
      /// </summary>
      SortedList clients;
      IPEndPoint epListener;

      /// <summary>
      /// True est mis lorsque le thread doit arrêter.
      /// </summary>
      bool isStopped;

      /// <summary>
      /// Garde une référence sur le serveur parent.
      /// </summary>
      TCPServer server;

      /// <summary>
      /// La file d'attente servant à l'envoi des messages .
      /// </summary>
      QueueManager sendQueue;

      /// <summary>
      /// Le nom du thread, on peut avoir plusieurs instances.
      /// </summary>
      string name;

      /// <summary>
      /// Remoting channel on epListener's port; created in Start and unregistered in Stop.
      /// </summary>
      TcpChannel channel;

      public ClientListenerThread(TCPServer server, string name)
      {
        clients = new SortedList();

        isStopped = true;

        this.server = server;
        this.name = name;
        // The '+' names the nested SendMessageProcessor, so each listener gets a private send
        // queue whose processor delivers through remoting.
        Type pType = Type.GetType("Cylarel.Server.TCPServer+SendMessageProcessor");
        sendQueue = new QueueManager(pType, 1);
      }

      public int ClientsCount
      {
        get
        {
          return clients.Count;
        }
      }

      /// <summary>
      /// Récupère le point d'écoute du thread
      /// </summary>
      public IPEndPoint EndPoint
      {
        get
        {
          return epListener;
        }
      }

      /// <summary>
      /// Prepares the message adding source information over it
      /// </summary>
      /// <param name="message">Message</param>
      /// <returns></returns>
      public string PrepareMessage(string message)
      {
        return EndPoint.ToString() + " " + message;
      }

      /// <summary>
      /// Récupère le nom du thread
      /// </summary>
      public string Name
      {
        get
        {
          return name;
        }
      }

      public void Start()
      {
        // Uses LocalAddress when it is set, otherwise the machine's host name, and takes the first
        // address that resolves.
        IPAddress nw = Dns.Resolve(server.LocalAddress.Length > 0 ? server.LocalAddress : Dns.GetHostName()).AddressList[0];
        try
        {

          isStopped = false;


          sendQueue.Start();

          Socket socket = new Socket(nw.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

          socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
          // Binding to port 0 lets the OS pick a free port; the socket is closed right after and
          // only its port is kept, and ReuseAddress lets the channel bind that port again.
          socket.Bind(new IPEndPoint(nw, 0));
          epListener = (IPEndPoint)(socket.LocalEndPoint);
          socket.Close();

					Hashtable properties = new Hashtable();
					// The channel name must differ between listeners and from the base channel,
					// because Remoting refuses a second channel under a name that is already
					// registered.
					properties["name"] = name;
					properties["port"] = EndPoint.Port;

					channel = new TcpChannel(properties, null, null);
					ChannelServices.RegisterChannel(channel);
          RemotingConfiguration.RegisterWellKnownServiceType(typeof(TCPServer.Receiver), "TCPServer/Receiver", WellKnownObjectMode.SingleCall);

          Logger.CommonWrite(LogLevel.TRACE, "TCPServer.ListenerStarted", name);
        }

        catch (Exception e)
        {
          Logger.CommonWrite(LogLevel.ERROR, e.Message);
          // Rethrown so TCPServer.Start stops creating listeners and its caller sees the failure.
          throw e;
        }
      }

      /// <summary>
      /// Determine if the listener is managing the Client
      /// </summary>
      /// <param name="client"></param>
      /// <returns></returns>
      public bool Contains(string client)
      {
        lock (clients)
        {
          return clients.Contains(client);
        }
      }

      /// <summary>
      /// Arrête le serveur.
      /// </summary>
      public void Stop()
      {
        isStopped = true;
        // The send queue is stopped before the channel it sends through is unregistered.
        sendQueue.Stop();
        ChannelServices.UnregisterChannel(channel);
        Logger.CommonWrite(LogLevel.TRACE, "TCPServer.ListenerStopped", name);
      }

      /// <summary>
      /// Associe un client avec le thread
      /// </summary>
      /// <param name="client"></param>
      public void AssignClient(Client client)
      {
        try
        {
          lock (clients)
          {
            // Uses the same key format as incoming prefixes and RemoveClient; a client with an
            // existing key replaces the older one. Setting Listener here is what makes Client.Send
            // usable.
            clients[client.ListenEndPoint.ToString()] = client;
            client.Listener = this;
          }
          Logger.CommonWrite(LogLevel.TRACE, "TCPServer.AssignClient", client.ListenEndPoint.ToString(), name);
        }
        catch (Exception)
        {
        }
      }

      public void RemoveClient(string client)
      {
        try
        {
          lock (clients)
          {
            // Removing a key that is absent leaves the list unchanged.
            clients.Remove(client);
          }
          Logger.CommonWrite(LogLevel.TRACE, "TCPServer.RemoveClient", client, name);
        }
        catch (Exception)
        {
        }
      }

      public void Enqueue(Client client, string message)
      {
        // Queued for this listener's SendMessageProcessor, which adds this listener's endpoint
        // when sending.
        sendQueue.Enqueue(new SendReceiveElement(client, this, message));
        Logger.CommonWrite(LogLevel.DETAILED_TRACE, "TCPServer.EnqueueMessageToSend", message, name);
      }

      public Client this[string client]
      {
        get
        {
          lock (clients)
          {
            // An unknown key gives null, not an exception.
            if (clients.Contains(client))
              return (Client)clients[client];
          }
          return null;
        }
      }
    }
    #endregion
    //-------------------------------------------------
    #region Internal variables

    ThreadingModel listenerModel;
    /// <summary>
    /// Number of listeners created at Start and, under Balansing, the floor that GetListener
    /// shrinks back to.
    /// </summary>
    int listenerNumber;
    /// <summary>
    /// Listeners currently created; raised in Start and when GetListener grows the set, lowered
    /// when it shrinks.
    /// </summary>
    int listenerCount;

    /// <summary>
    /// Client count per listener at which Balansing adds a listener.
    /// </summary>
    int maxUserCount;
    int basePort;
    /// <summary>
    /// Listeners keyed by name and sorted by it, so ties in GetListener go to the name that sorts
    /// first, e.g. ClientListenerThread_10 before ClientListenerThread_2.
    /// </summary>
    SortedList clientThreads = new SortedList();
    /// <summary>
    /// Clients this server initiated, keyed by the registrator's "server:port" exactly as passed to
    /// InitiateClient.
    /// </summary>
    SortedList sendClients;
    ICheckCredential credentialProcessor = null;
    TcpChannel baseChannel;
    string name = "Cylarel.TCPServer";
    string localAddress = "";
    #endregion

    protected TCPServer()
    {
      // Each new server overwrites both static owners, since remoting-created objects have no
      // other link back to it.
      ClientRegistrator.owner = this;
      Receiver.owner = this;
      listenerModel = ThreadingModel.Balansing;
      listenerNumber = 1;
      listenerCount = 0;
      maxUserCount = 10;
      basePort = 5050;
      sendClients = new SortedList();
    }

    #region Constructors
    public TCPServer(Type processorType, int basePort)
      : this()
    {
      this.processorType = processorType;
      this.basePort = basePort;
    }

    public TCPServer(Type processorType, int basePort, ThreadingModel model)
      : this(processorType, basePort)
    {
      this.model = model;
    }

    public TCPServer(Type processorType, int basePort, ThreadingModel model, ThreadingModel listenerModel)
      : this(processorType, basePort)
    {
      this.model = model;
      this.listenerModel = listenerModel;
    }

    /// <summary>
    /// Giving a thread number fixes the processing model to Fixed; the listener model stays
    /// Balansing.
    /// </summary>
    public TCPServer(Type processorType, int basePort, int threadNumber)
      : this(processorType, basePort, ThreadingModel.Fixed)
    {
      this.threadNumber = threadNumber;
    }

    /// <summary>
    /// With a listener number as well, both models become Fixed, so GetListener never adds or
    /// removes listeners.
    /// </summary>
    public TCPServer(Type processorType, int basePort, int threadNumber, int listenerNumber)
      : this(processorType, basePort, ThreadingModel.Fixed, ThreadingModel.Fixed)
    {
      this.threadNumber = threadNumber;
      this.listenerNumber = listenerNumber;
    }

    public TCPServer(Type processorType, int basePort, ThreadingModel model, int threadNumber)
      : this(processorType, basePort, model)
    {
      this.threadNumber = threadNumber;
    }

    public TCPServer(Type processorType, int basePort, ThreadingModel model, int threadNumber, ThreadingModel listenerModel, int listenerNumber)
      : this(processorType, basePort, model, listenerModel)
    {
      this.threadNumber = threadNumber;
      this.listenerNumber = listenerNumber;
    }
    #endregion

    /// <summary>
    /// Gets and sets the number of maximum users per listener
    /// </summary>
    public int UserCount
    {
      get
      {
        return maxUserCount;
      }
      set
      {
        maxUserCount = value;
      }
    }

    /// <summary>
    /// Gets and sets the credential checking mechanism to the ClientRegistrator
    /// </summary>
    public ICheckCredential CredentialProcessor
    {
      get
      {
        return credentialProcessor;
      }
      set
      {
        credentialProcessor = value;
        // Also copied into ClientRegistrator's static field, because remoting creates a new
        // registrator for each call.
        ClientRegistrator.credentialProcessor = value;
      }
    }

    public string Name
    {
      get
      {
        return name;
      }
      set
      {
        name = value;
      }
    }

    /// <summary>
    /// Gets and sets the host name or address the listeners take; the machine's name when empty
    /// </summary>
    public string LocalAddress
    {
      get
      {
        return localAddress;
      }
      set
      {
        localAddress = value;
      }
    }

    public override void Start()
    {
      // Start acts only while the inherited isStopped flag is set.
      if (isStopped)
      {
        Logger.CommonWrite(LogLevel.INFORMATION, "TCPServer.Start", basePort);
        base.Start();

				Hashtable properties = new Hashtable();
				properties["name"] = name;
				properties["port"] = basePort;

				baseChannel = new TcpChannel(properties, null, null);
				// The base channel on basePort hosts the ClientRegistrator that remote peers call
				// to register and unregister.
				ChannelServices.RegisterChannel(baseChannel);

				RemotingConfiguration.ApplicationName = name;
        // SingleCall gives every remote call a fresh ClientRegistrator, so it reaches this server
        // only through the static owner set in the constructor.
        RemotingConfiguration.RegisterWellKnownServiceType(typeof(ClientRegistrator), "TCPServer/ClientRegistrator", WellKnownObjectMode.SingleCall);


        try
        {
          // Starts the minimum set of listeners, named ClientListenerThread_0 upward.
          for (int i = 0; i < listenerNumber; i++)
          {
            listenerCount++;
            ClientListenerThread thr = new ClientListenerThread(this, "ClientListenerThread_" + i.ToString());
            clientThreads[thr.Name] = thr;
            thr.Start();
          }
        }
        catch (Exception listenException)
        {
          throw listenException;
        }


      }
    }

    public override void Stop()
    {
      // Processing stops first, then each listener's send queue and channel, then the base
      // channel.
      base.Stop();
      ClientListenerThread thr;

      foreach (DictionaryEntry dict in clientThreads)
      {
        thr = (ClientListenerThread)dict.Value;
        thr.Stop();
      }
      ChannelServices.UnregisterChannel(baseChannel);

      Logger.CommonWrite(LogLevel.INFORMATION, "TCPServer.Stop");
    }

    /// <summary>
    /// Synchronized locks on this server, so the two GetListener overloads and the grow and shrink
    /// steps never run at the same time on one server.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public ClientListenerThread GetListener()
    {
      // A sentinel above any real count; with no listeners it keeps this value and sel stays null,
      // and under Balansing the growth branch then creates a listener.
      int minClients = 999999;
      ClientListenerThread sel = null;
      ClientListenerThread thr;
      foreach (DictionaryEntry dict in clientThreads)
      {
        thr = (ClientListenerThread)dict.Value;
        if (thr.ClientsCount < minClients)
        {
          minClients = thr.ClientsCount;
          sel = thr;
        }
      }

      if (listenerModel == ThreadingModel.Balansing)
      {
        // Operate changement to the numbers of listeners
        // Creating more listeners
        if (minClients >= maxUserCount)
        {
          listenerCount++;
          // A listener other than the last may have been removed, so the count can name one still there.
          int index = clientThreads.Count;
          // E.g. if only _0 and _2 remain, Count is 2 and _2 is taken, so the new listener becomes
          // _3.
          while (clientThreads.Contains("ClientListenerThread_" + index.ToString()))
            index++;
          sel = new ClientListenerThread(this, "ClientListenerThread_" + index.ToString());
          // clé = Nom
          clientThreads[sel.Name] = sel;
          sel.Start();
        }
        else if (minClients == 0)
        { // Clear the number of listeners
          // Stops and drops empty listeners while more than listenerNumber exist, rescanning after
          // each one; e.g. listenerNumber 1 with counts 0, 0 and 4 removes both empty listeners
          // and returns the one holding 4.
          while ((minClients == 0) && (listenerCount > listenerNumber))
          {
            // Remove the unused listener
            listenerCount--;
            sel.Stop();
            clientThreads.Remove(sel.Name);
            minClients = 999999;
            foreach (DictionaryEntry dict in clientThreads)
            {
              thr = (ClientListenerThread)dict.Value;
              if (thr.ClientsCount < minClients)
              {
                minClients = thr.ClientsCount;
                sel = thr;
              }
            }
          }
        }
      }

      return sel;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public ClientListenerThread GetListener(string client)
    {
      // Linear scan in name order; the first listener holding the key wins, and null is returned
      // when none does.
      ClientListenerThread sel = null;
      ClientListenerThread thr;

      foreach (DictionaryEntry dict in clientThreads)
      {
        thr = (ClientListenerThread)dict.Value;
        if (thr.Contains(client))
        {
          sel = thr;
          break;
        }
      }

      return sel;
    }

    public bool InitiateClient(string server, int port, string loginMessage)
    {
      bool result = false;
      try
      {
        // The listener is chosen before the remote call, so Balansing may add a listener even if
        // registration then fails.
        ClientListenerThread reg = GetListener();

        ClientRegistrator cRegistrator = (ClientRegistrator)Activator.GetObject(typeof(ClientRegistrator), "tcp://" + server + ":" + port.ToString() + "/TCPServer/ClientRegistrator");
        Logger.CommonWrite(LogLevel.TRACE, "TCPServer.InitiateClient", server, port);
        // The remote registrator gets this side's listener endpoint as a prefix and is expected to
        // answer with the endpoint of its own listener.
        string remoteEndPoint = cRegistrator.Register(reg.PrepareMessage(loginMessage));
        if (remoteEndPoint != null)
        {
          int sp = remoteEndPoint.IndexOf(":");
          if (sp >= 0)
          {
            string ip = remoteEndPoint.Substring(0, sp);
            int targetPort = int.Parse(remoteEndPoint.Substring(sp + 1));

            Client client = new Client(new IPEndPoint(Dns.Resolve(ip).AddressList[0], targetPort));
            reg.AssignClient(client);
            // Keyed by the registrator address the caller gave, which SendTo and StopClient must
            // repeat exactly.
            sendClients[server + ":" + port.ToString()] = client;
            result = true;
          }

        }

      }
      catch (Exception e)
      {
        // Any failure, including a port string that does not parse, is logged and reported as
        // false.
        Logger.CommonWrite(LogLevel.ERROR, e.Message);
      }
      return result;
    }

    public void StopClient(string server, int port, string logoutMessage)
    {
      try
      {
        Client client = (Client)sendClients[server + ":" + port.ToString()];
        if (client != null)
        {
          // The listener is found by the peer's endpoint, since InitiateClient may have placed the
          // client on any listener.
          ClientListenerThread reg = GetListener(client.ListenEndPoint.ToString());
          if (reg != null)
          {
            ClientRegistrator cRegistrator = (ClientRegistrator)Activator.GetObject(typeof(ClientRegistrator), "tcp://" + server + ":" + port.ToString() + "/TCPServer/ClientRegistrator");
            Logger.CommonWrite(LogLevel.TRACE, "TCPServer.StopClient", server, port);
            // Unregistered remotely first, then dropped locally; if no listener holds the client,
            // nothing is undone and the sendClients entry stays.
            cRegistrator.UnRegister(reg.PrepareMessage(logoutMessage));
            reg.RemoveClient(client.ListenEndPoint.ToString());
            sendClients.Remove(server + ":" + port.ToString());
          }
        }
      }
      catch (Exception e)
      {
        Logger.CommonWrite(LogLevel.ERROR, e.Message);
      }

    }

    public void SendTo(string server, int port, string message)
    {
      // Uses the same "server:port" key as InitiateClient; the message is queued on that client's
      // listener, not sent yet.
      Client client = (Client)sendClients[server + ":" + port.ToString()];
      client.Send(message);
    }

    public void SendToAll(string message)
    {
      Client client;
      // Each initiated client gets its own queued copy of the message.
      foreach (DictionaryEntry dict in sendClients)
      {
        client = (Client)dict.Value;
        client.Send(message);
      }
    }

    public string PrepareMessage(string message)
    {
      // The prefix is built from the host name and basePort, e.g. "myhost:5050 text", not from a
      // listener endpoint.
      return Dns.GetHostName() + ":" + basePort + " " + message;
    }
  }
}
