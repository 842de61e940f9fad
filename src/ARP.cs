using System;
using System.Diagnostics;

namespace VelleTor
{
	/// <summary>
	/// Provides commands for clearing the ARP cache
	/// </summary>
	public class ARP
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public ARP() { ; }

		/// <summary>
		/// deletes the entire ARP cache
		/// </summary>
		public void delete()
		{
			try
			{
				// Removes every ARP entry. If the process cannot be started, the exception is only
				// written to the console and the call returns normally.
				Process.Start("arp", "-d *");
			}
			catch (Exception e){ Console.Out.WriteLine(e.ToString()); }
		}

	}
}
