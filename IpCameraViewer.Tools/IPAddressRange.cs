/*
 * Tests whether an IP address lies between two bounds, inclusive, by comparing the address bytes
 * as one big-endian number. Addresses of another family are never in range.
 */
using System.Net;

namespace IpCameraViewer.Tools
{
   public  class IPAddressRange
   {
	   readonly System.Net.Sockets.AddressFamily addressFamily;
	   readonly byte[] lowerBytes;
	   readonly byte[] upperBytes;

	   public IPAddressRange(System.Net.IPAddress lower, System.Net.IPAddress upper)
	   {
		   // The family comes from the lower bound only.
		   this.addressFamily = lower.AddressFamily;
		   this.lowerBytes = lower.GetAddressBytes();
		   this.upperBytes = upper.GetAddressBytes();
	   }

	   public bool IsInRange(IPAddress address)
	   {
		   if (address.AddressFamily != addressFamily)
		   {
			   return false;
		   }

		   byte[] addressBytes = address.GetAddressBytes();

		   bool lowerBoundary = true, upperBoundary = true;

		   for (int i = 0; i < this.lowerBytes.Length && (lowerBoundary || upperBoundary); i++)
		   {
			   if ((lowerBoundary && addressBytes[i] < lowerBytes[i]) ||
				   (upperBoundary && addressBytes[i] > upperBytes[i]))
			   {
				   return false;
			   }

			   lowerBoundary &= (addressBytes[i] == lowerBytes[i]);
			   upperBoundary &= (addressBytes[i] == upperBytes[i]);
		   }

		   return true;
	   }
   }
}
