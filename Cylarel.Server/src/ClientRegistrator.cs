/*
 * Remotable entry point through which clients sign in and out of the TCP server. A request string
 * holds a host:port address, a space, and credential text. The credential goes to the static
 * checker if one is set, and on success the address becomes a client assigned to one of the static
 * owner's listener threads, so owner must be set before any call.
 */
namespace Cylarel.Server
{
using System;
using System.Net;

public class ClientRegistrator: MarshalByRefObject
{
  public  static ICheckCredential credentialProcessor = null;
  public static TCPServer owner;

  public  ClientRegistrator ()
  {
  } 

  public string Register (String login)
  {
    String listenerIP = null;
    bool   credentialResult = true;
    int    index;
    
    // Only the first space splits: for "box:9000 name pass" the address is "box:9000" and "name
    // pass" is checked. With no space the result is null.
    index = login.IndexOf(" ");
    
    if (index >= 0)
    {
			listenerIP = login.Substring(0,index);
      login = login.Substring(index+1);

      Logger.CommonWrite(LogLevel.TRACE,"TCPServer.RegisterClient",listenerIP);
      if (credentialProcessor != null)
      {
        credentialResult = credentialProcessor.CheckCredential(login);
      }
      if (credentialResult)
      {
        // Create client
			  if ((index = listenerIP.IndexOf(":")) >= 0) 
				{
					String ip = listenerIP.Substring(0,index);
					// A port that is not a number makes Int32.Parse throw out of Register.
					int port = Int32.Parse(listenerIP.Substring (index+1));

          // The host is resolved through DNS and its first address is used.
          TCPServer.Client client = new TCPServer.Client(new IPEndPoint(Dns.Resolve(ip).AddressList[0],port));
          TCPServer.ClientListenerThread listener = owner.GetListener();

          if (listener != null)
          {
            listener.AssignClient(client);
            // The caller receives the endpoint of the listener it was assigned to, or null when
            // the owner has no listener to give.
            listenerIP = listener.EndPoint.ToString();
          }
          else
          {
            listenerIP = null;
          }  
			  }
      }
      else
      {
        listenerIP = null;
      }
    }
    return listenerIP;
  }

  public void UnRegister (String logout)
  {
    String listenerIP = null;
    bool   credentialResult = true;
    int    index;
    
    index = logout.IndexOf(" ");
    
    if (index >= 0)
    {
			listenerIP = logout.Substring(0,index);
      logout = logout.Substring(index+1);

      Logger.CommonWrite(LogLevel.TRACE,"TCPServer.UnRegisterClient",listenerIP);
      if (credentialProcessor != null)
      {
        credentialResult = credentialProcessor.CanLogout(logout);
      }
      if (credentialResult)
      {
        // Remove client from poll
			  if ((index = listenerIP.IndexOf(":")) >= 0) 
				{
					String ip = listenerIP.Substring(0,index);
					int port = Int32.Parse(listenerIP.Substring (index+1));

          // The listener is found by the full address string the client registered with, and the
          // client is removed by that same string.
          TCPServer.ClientListenerThread listener = owner.GetListener(listenerIP);

          if (listener != null)
          {
            listener.RemoveClient(listenerIP);
          }
			  }
      }
    }
  }

}
}
