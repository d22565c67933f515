using System.Windows;

namespace BriviZa
{
	public partial class App : Application
	{
	}
}
