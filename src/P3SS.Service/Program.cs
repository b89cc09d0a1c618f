using System.ServiceProcess;

namespace P3SS.Service
{
    /// <summary>
    /// Start of the service executable.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Runs the P3SS service.
        /// </summary>
        static void Main()
        {
            // Hands control to the service control manager and blocks until the service ends.
            ServiceBase.Run(new P3SSService());
        }
    }
}
