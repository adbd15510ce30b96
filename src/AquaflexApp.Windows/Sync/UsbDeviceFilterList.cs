using System;
using System.Collections.Generic;

namespace Velsavel.Products.AquaflexApp.Windows.Sync
{
	/// <summary>
	/// Devices we want to filter on
	/// </summary>
	class UsbDeviceFilterList : List<UsbDeviceItem>
	{
		/// <returns>True if the device is in the list otherwise False</returns>
		public bool IsInList(string DeviceId,string Name, string Manufacturer, string Description, string ClassGuid)
		{
			bool allowed = false;

			// An entry matches only when every non-empty field matches. Empty fields are skipped,
			// so an entry with all fields empty matches any device. An empty list returns false.
			foreach (UsbDeviceItem item in this)
			{
				bool matches = true;
					
				if( matches && !string.IsNullOrEmpty(item.Class))
					matches = item.Class == "*"  ? true : IsInListStringCheck(ClassGuid , item.Class);

				if( matches && !string.IsNullOrEmpty(item.Manu))
					matches = item.Manu == "*"  ? true : IsInListStringCheck(Manufacturer , item.Manu);

				if( matches && !string.IsNullOrEmpty(item.Id))
					matches = item.Id == "*" ? true : IsInListStringCheck(DeviceId,item.Id);

				if( matches && !string.IsNullOrEmpty(item.Description))
					matches = item.Description == "*" ? true : IsInListStringCheck(Description , item.Description);

				if (matches)
				{
					allowed = true;
					break;
				}
			}

			return allowed;
		}

		/// <summary>
		/// A leading '*' takes priority over a trailing one, so "*usb*" only tests that the value
		/// ends with "usb".
		/// </summary>
		private bool IsInListStringCheck(string haystack, string needle)
		{
			if (needle == null) return false;
			// A missing device value fails every pattern except a bare "*".
			if (haystack == null) return false;

		  // Lowering both sides makes every comparison case-insensitive.
		  needle = needle.ToLower();
			haystack = haystack.ToLower();
			
			// Anything that contains any pattern
		  if (needle == "*") return true;
			// A needle that starts with a '*' therefore only compare the right side of the needle
		  if (needle.StartsWith("*")) return haystack.EndsWith(needle.Trim(new char[]{'*'}));
			// A needle that ends with a '*' therefore only compare the left side of the needle
		  if (needle.EndsWith("*")) return haystack.StartsWith(needle.Trim(new char[]{'*'}));

			// Need to be exact match
			return (needle == haystack) ;
     
		}
		
		
		
	}

	class UsbDeviceItem
	{
		public string Class { get; set; }

		public string Manu { get; set; }

		public string Id { get; set; }

		public string Description { get; set; }
	}
}
