/*
 * Routes unhandled exceptions from the app domain, and from the hooks object when one is given, to
 * a single handler and then ends the process. Init may run only once and needs a non-null handler;
 * hooks may be null.
 */
using System;
using Base;

namespace Zalsabex.Exceptions {
    public static class UnhandledExceptionManager {

        private static IUnhandledExceptionManagerHooks _hooks;

        public static IUnhandledExceptionManagerHooks Hooks => _hooks;

        /// <summary>
        /// Counts handled exceptions; once a decrement reaches zero the process exits with code 7
        /// before the handler runs, which happens on the fifth call.
        /// </summary>
        static int _selfdestructcounter = 5;

        static event UnhandledExceptionEventDelegate _handler;

        public static void Init(IUnhandledExceptionManagerHooks hooks, UnhandledExceptionEventDelegate handler) {

            if (handler == null) {
                throw new ArgumentNullException("handler");
            }

            if (_handler != null) {
                throw new InvalidOperationException("already initialized");
            }

            _hooks = hooks;
            _handler = handler;

            ExceptionUtils.GetParentAssembly();

            if (_hooks != null) {
                _hooks.AddHandlerHook(x => GenericExceptionHandler(x));
            }

            // Removing before adding leaves at most one subscription of this handler.
            AppDomain.CurrentDomain.UnhandledException -= UnhandledExceptionHandler;
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
        }

        /// <summary>
        /// Each call wraps the exception in an ExceptionInfo, passes it to the handler, logs
        /// anything the handler throws and then exits with code 6.
        /// </summary>
        private static void GenericExceptionHandler(Exception objException) {
            if (System.Threading.Interlocked.Decrement(ref _selfdestructcounter) <= 0)
                Utils.Exit(7);
            try {
                _handler(new ExceptionInfo(objException));
            } catch (Exception e) {
                Log.WriteError("** BAD **: Exception inside UnhandledException handler:\n" + e.ToString());
            }

            Utils.Exit(6);
        }

        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args) {
            GenericExceptionHandler((Exception)args.ExceptionObject);
        }
    }
}
