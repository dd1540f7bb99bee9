using System.Windows.Threading;

namespace FreedomPlatform.Utilities
{
    /// <summary>
    /// Polling timer on the dispatcher of the constructing thread. A new Interval set while it runs
    /// takes effect from that moment.
    /// </summary>
    public class SmartDispatcherTimer : DispatcherTimer
    {
        public SmartDispatcherTimer(DispatcherPriority priority) : base(priority)
        {
        }
    }
}
