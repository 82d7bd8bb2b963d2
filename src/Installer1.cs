/*
 * Registers the chat service with the installer tooling: RunInstaller marks this class for
 * discovery, and the constructor adds a service installer and a process installer to Installers.
 */
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace svcChat
{
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        private ServiceInstaller sInstaler;
        private ServiceProcessInstaller spInstaler;


        // clean up any resources being used.
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        private System.ComponentModel.IContainer components = null;

        public Installer1()
        {
            InitializeComponent();
            sInstaler = new ServiceInstaller();
            spInstaler = new ServiceProcessInstaller();

            // The service runs under the NetworkService account, starts only when started by hand,
            // and is registered as svcChat.
            spInstaler.Account = ServiceAccount.NetworkService;
            sInstaler.StartType = ServiceStartMode.Manual;
            sInstaler.Description = "Service Chat.NET";
            sInstaler.ServiceName = "svcChat";

            Installers.Add(sInstaler);
            Installers.Add(spInstaler);
        }
    }
}
