using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel.Design;
using System.Windows.Threading;

namespace TalroLix
{
}
