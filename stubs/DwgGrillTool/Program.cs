// DwgGrillTool（被更新的桌面程序）的替身：运行到被关闭为止
using System.Threading;

namespace DwgGrillTool
{
    class Program
    {
        static void Main()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
