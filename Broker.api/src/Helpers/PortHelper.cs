/*
 * Picks a TCP port for a server by probing the loopback interface, where a port counts as free
 * when a connection to it is refused or times out. A single number must be free or an exception is
 * thrown; a "min-max" range is scanned upward and the first free port is returned.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Broker.api.Helpers
{
  public class PortHelper
  {
    public static int GetFreePort(string range)
    {
      if (!range.Contains('-'))
      {
        if (!CheckAvailableServerPort(Convert.ToInt32(range)))
          throw new Exception("Port "+range+" is not free. Utilise a range or close down any non-required processes.");

        return Convert.ToInt32(range);
      }

      // For "5000-5010", ports 5000 to 5010 inclusive are probed.
      int min = Convert.ToInt32(range.Split('-')[0]);
      int max = Convert.ToInt32(range.Split('-')[1]);

      for (int i = min; i <= max; i++)
        if (CheckAvailableServerPort(i))
          return i;

      throw new Exception("No available ports in the range "+range+". Expand the range or close down any non-required processes.");
    }

    public static bool CheckAvailableServerPort(int port)
    {
      using (var client = new TcpClient())
      {
        try
        {
          client.Connect(IPAddress.Loopback, port);
          client.Close();

          return false;
        }
        catch (SocketException ex)
        {
          client.Close();
          return ex.SocketErrorCode == SocketError.ConnectionRefused || ex.SocketErrorCode == SocketError.TimedOut;
        }
      }
    }
  }
}
