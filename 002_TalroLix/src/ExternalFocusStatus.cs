/*
 * Holds one decoded focus reading: a 16-bit value and a percentage.
 */
using System.Windows;

namespace TalroLix
{
    public class ExternalFocusStatus
    {
        public ushort value;
        public double percentage;
        public ExternalFocusStatus()
        {

        }
    }
}
