/*
 * Describes a discovered network host by MAC and IP, along with display state for resolving its
 * name. TitleShown prefers the SSDP name, then the host name once lookup has finished; it shows a
 * placeholder when the lookup found nothing and is empty while the lookup is pending. Equality
 * uses the IP address only.
 */
using System;
using System.Net;
using System.Windows;

namespace IpCameraViewer.Tools
{
	public class LocalIPInfo : IEquatable<LocalIPInfo>
	{
		public LocalIPInfo(string macAddress, string ipAddress)
		{
			// Null or empty MACs become an empty string, and all others are upper-cased. SSDPName
			// is left null.
			this.MacAddress = string.IsNullOrEmpty(macAddress) ? string.Empty : macAddress.ToUpper();
			this.IPAddress = ipAddress;
            this.HostName = string.Empty;
            this.Description = string.Empty;
        }

		public string MacAddress { get; private set; }
		public string IPAddress { get; private set; }
		public string HostName { get; set; }
		public string SSDPName { get; set; }
		public string Description { get; set; }
		public bool IsFakeItem { get; set; }

		public bool IsRealItem
		{
			get
			{
				return !IsFakeItem;
			}
		}
		public string TitleShown
		{
			get
			{
				// An SSDP name wins even when the host name lookup has also finished.
				if (IsSSDPDiscovered)
					return ck.cw.bb() + SSDPName + ck.cw.bC();
				if (IsHostNameAlreadyChecked)
				{
					if (string.IsNullOrEmpty(HostName))
						return ck.cw.bc();
					return ck.cw.bb() + HostName + ck.cw.bC();
				}
				return string.Empty;
			}
		}
		public bool IsHostNameAlreadyChecked { get; set; }
		public bool IsSSDPDiscovered { get; set; }
		public bool NeedToShowHostName
		{
			get
			{
				return IsHostNameAlreadyChecked && (IsSSDPDiscovered == false);
			}
		}
		public bool IsAlreadySeen { get; set; }
		public Visibility ResolveInProgressVisibility
		{
			get
			{
				if (IsHostNameAlreadyChecked || IsSSDPDiscovered)
					return Visibility.Collapsed;
				else
					return Visibility.Visible;
			}
		}
		public override string ToString()
		{
			return TitleShown;
		}

		/// <summary>
		/// The MAC is ignored, so entries with the same IP are equal. A null other, or a null
		/// IPAddress on this instance, throws.
		/// </summary>
		public bool Equals(LocalIPInfo other)
		{
			return this.IPAddress.Equals(other.IPAddress);
		}
	}
}
