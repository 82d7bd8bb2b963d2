using System.ServiceProcess;


namespace svcChat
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
					new Chat() 
				};

            // Blocks until the service control manager stops every listed service.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
