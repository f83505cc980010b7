/*
 * Builds this machine's fully qualified name from the host name and the IP domain name, adding the
 * domain only when one is set and the host name does not already end with it.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace ZALNERO.Atlas.Adapter.Remoting
{
   #region NetWorkTools class

   public static class NetWorkTools
   {
      #region Public Methods

      /// <summary>
      /// Returns this machine's fully qualified domain name
      /// </summary>
      /// <returns></returns>
      public static string GetFQDN()
      {
         var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
         var hostName = Dns.GetHostName();
         var fqdn = "";
         // Host "pc1" with domain "corp.local" gives "pc1.corp.local"; "PC1.CORP.LOCAL" stays
         // unchanged because the suffix test ignores case.
         if( ! hostName.EndsWith( "." + domainName, StringComparison.OrdinalIgnoreCase ) && domainName != "" )
         {
            fqdn = hostName + "." + domainName;
         }
         else
         {
            fqdn = hostName;
         }

         return fqdn;
      }

      #endregion 
   }
   #endregion
}
