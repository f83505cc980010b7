// Stand-in for WPF's PresentationFramework, which Mono lacks: only what the remoting clients'
// connection-lost hook reads. No WPF application exists in the process, so Current is null.
namespace System.Windows
{
    using System.Windows.Threading;

    public class Application
    {
        public static Application Current => null;

        public event DispatcherUnhandledExceptionEventHandler DispatcherUnhandledException;
    }
}
