/*
 * Reply shape with cmd and text, both empty by default, and an array of ApClientItem entries.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Newtonsoft.Json;

namespace TalroLix.BoardSettingsTabs
{
	public class ApClientsAnswer
	{
		public string cmd = "";

		public string text = "";

		public ApClientItem[] value;
	}
}
