/*
 * Plain data record for one client of the access point, held in the value array of
 * ApClientsAnswer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Newtonsoft.Json;

namespace TalroLix.BoardSettingsTabs
{
	public class ApClientItem
	{
		public string mac;

		public string ip;

		public string name;

		public int tx;

		public int rx;

		public long time;
	}
}
