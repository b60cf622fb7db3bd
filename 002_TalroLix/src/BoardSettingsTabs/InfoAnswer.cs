/*
 * Reply shape with cmd, param and value strings, each empty by default.
 */
namespace TalroLix.BoardSettingsTabs
{
	public class InfoAnswer
	{
		public string cmd = "";

		public string param = "";

		public string value = "";
	}
}
