using System.ServiceProcess;

namespace RalnoTix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
                new RalnoTix() 
			};
            // Blocks until the service stops; runs only when started as a Windows service.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
