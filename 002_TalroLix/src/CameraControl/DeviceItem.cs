/*
 * Pairs a device name with a list of file strings.
 */
using System.Collections.Generic;

namespace TalroLix.CameraControl
{
    internal class DeviceItem
    {
        public string name;
        public List<string> files;
    }
}
