/*
 * Two static lookups of this machine's addresses; both log failures and return an empty string
 * instead of throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Serilog;

namespace Broker.api.Helpers
{
  public class NetworkHelper
  {
    /// <summary>
    /// Get Machine LAN IP Address
    /// </summary>
    public static string GetLocalIPAddress()
    {
      var result = "";
      try
      {
        var host = Dns.GetHostEntry(Dns.GetHostName());
        foreach (var ip in host.AddressList)
        {
          if (ip.AddressFamily == AddressFamily.InterNetwork)
            result += ip + ",";
        }
      }
      catch (Exception e)
      {
        Log.Error(e, "Could not determine local IP (v4) address");
      }

      return result.TrimEnd(',');
    }

    /// <summary>
    /// Determine WAN IP address of executing PC
    /// </summary>
    public static string GetWANIPAddress()
    {
      string result = "";
      try
      {
        var request = WebRequest.Create("http://checkip.dyndns.org/");
        using (WebResponse response = request.GetResponse())
        using (StreamReader stream = new StreamReader(response.GetResponseStream()))
        {
          result= stream.ReadToEnd();
        }

        // The address is cut from the page text between the "Address: " label, whose 9 characters
        // the +9 skips, and the closing body tag; if that tag is absent, Substring throws and the
        // catch returns an empty string.
        int first = result.IndexOf("Address: ") + 9;
        int last = result.LastIndexOf("</body>");
        result = result.Substring(first, last - first);
      }
      catch (Exception e)
      {
        Log.Error(e, "Unable to determine WAN IP");
        result = "";
      }

      return result;
    }

  }
}
