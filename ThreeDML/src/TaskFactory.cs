namespace ThreeDML
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Class wrapping Task creation methods to provide unit testability.
    /// </summary>
    public class TaskFactory : ITaskFactory
    {
        /// <summary>
        /// Wrapper for StartNew to facilitate unit testing and avoid multiple same name methods from the library
        /// </summary>
        /// <param name="action">Void returning delegate to pass to StartNew</param>
        /// <returns>Task result of Task.Factory.StartNew</returns>
        public Task StartNew(Action action)
        {
            // This uses the default scheduler; tests can swap in another ITaskFactory.
            return Task.Factory.StartNew(action);
        }

        /// <summary>
        /// Wrapper for StartNew to facilitate unit testing and avoid multiple same name methods from the library
        /// </summary>
        /// <param name="action">Typed delegate to pass to StartNew</param>
        /// <returns>Task result of Task.Factory.StartNew</returns>
        public Task<T> StartNew<T>(Func<T> action)
        {
            // The generic overload keeps the result type, so callers do not need a cast.
            return Task.Factory.StartNew(action);
        }
    }
}
