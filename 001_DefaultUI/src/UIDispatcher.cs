/*
 * Runs delegates on the current WPF application's dispatcher at a priority fixed when the object
 * is created; DefaultUISet creates it with Send. Invoke waits for the delegate to finish, while
 * BeginInvoke queues it and returns at once.
 */
using WindowsDispatcher = System.Windows.Threading.Dispatcher;
using WindowsDispatcherOp = System.Windows.Threading.DispatcherOperation;
using WindowsDispatcherPriority = System.Windows.Threading.DispatcherPriority;
using WindowsApplication = System.Windows.Application;

using renvevio.shaim;

namespace DefaultUI {
  public class UIDispatcher : IUIDispatcher {
    private WindowsDispatcherPriority _priority;

    internal UIDispatcher(WindowsDispatcherPriority priority) {
      _priority = priority;
    }

    public void Invoke(DispatcherDelegate method, params object[] args) {
      WindowsApplication.Current.Dispatcher.Invoke(
        _priority,
        method,
        args);
    }

    public void BeginInvoke(DispatcherDelegate method, params object[] args) {
      WindowsApplication.Current.Dispatcher.BeginInvoke(
        _priority,
        method,
        args);

    }
  }
}
