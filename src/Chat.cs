/*
 * Runs the chat server as a Windows service: OnStart opens a Logger at the configured log path and
 * a ConHandler on the configured port, and OnStop says goodbye to clients, then ends the accept
 * thread, closes the log and stops the listener, in that order.
 */
using System;
using System.ServiceProcess;
using System.Configuration;

namespace svcChat
{
    public class Chat : ServiceBase
    {
        ConHandler con;
        Logger log;
        private System.ComponentModel.IContainer components = null;

        public Chat()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // A failure opening the log is swallowed and leaves log null, so every later write
                // is guarded.
                log = new Logger(ConfigurationManager.AppSettings["logFilePath"]);
                log.WriteLine("STARTING SERVICE");
            }
            catch { }
            try
            {
                con = new ConHandler(int.Parse(ConfigurationManager.AppSettings["port"]));

                if (log != null) con.Log = log;
            }
            catch (Exception ex)
            {
                if (log != null) log.WriteLine("ERROR: " + ex.Message);
                // Rethrowing makes the start fail when the port setting is missing, not an
                // integer, or cannot be opened.
                throw;
            }
        }

        protected override void OnStop()
        {
            if (log != null) log.WriteLine("STOPING SERVICE");

            try
            {
                con.Bye();
                if (con.awaiting.IsAlive) con.Dispose();
                if (con.Log != null) con.Log.Close();
                con.Stop();
            }
            catch { }

        }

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
            this.ServiceName = "Service1";
        }
    }
}
