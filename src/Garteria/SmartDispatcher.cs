namespace System.Windows.Threading
{
    /// <summary>
    /// Runs an action on the UI thread from any thread: at once when called on the UI thread,
    /// else queued there. AppSingleton blocks worker threads on it, so running inline on the UI
    /// thread is what keeps a wait made there from locking up.
    /// </summary>
    public static class SmartDispatcher
    {
        private static Dispatcher _instance;

        /// <summary>
        /// Takes the UI dispatcher; call it on the UI thread at start.
        /// </summary>
        public static void Initialize()
        {
            _instance = Deployment.Current.Dispatcher;
        }

        public static void BeginInvoke(Action a)
        {
            if (_instance.CheckAccess())
            {
                a();
            }
            else
            {
                _instance.BeginInvoke(a);
            }
        }
    }
}
