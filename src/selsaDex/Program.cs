/*
 * Chooses how the executable runs from its first argument: -c runs Service1 in the console until Q
 * is pressed, -i or -u installs or removes the assembly's installers, and anything else hands
 * Service1 to the service control manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Configuration.Install;
using Microsoft.Win32;

namespace selsaDex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
             bool svrOnConsole = false;

            if (args.Length > 0)
            {
                // -c only sets a flag; the full args, including -c, are later passed to OnStart,
                // which reads a serial port name from the third argument.
                if (args[0] == "-c" || args[0] == "-C")
                {
                    svrOnConsole = true;
                }
                if (args[0] == "-i" || args[0] == "-I")
                {
                    Install(false, args);
                    return;
                }
                else if (args[0] == "-u" || args[0] == "-U")
                {
                    Install(true, args);
                    return;
                }
            }

            if (svrOnConsole)
            {
                Service1 svr = new Service1();
                svr.StartService(args);

                Console.WriteLine("Press Q to quit");
                // ReadKey echoes each key; any key other than q or Q keeps the service running.
                while (Char.ToUpper(Console.ReadKey().KeyChar) != 'Q') { }

                svr.StopService();
            }
            else
            {

                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
			    { 
                    new Service1()
			    };
                ServiceBase.Run(ServicesToRun);
            }
        }

        static void Install(bool undo, string[] args)
        {
            try
            {
                Console.WriteLine(undo ? "uninstalling" : "installing");
                using (AssemblyInstaller inst = new AssemblyInstaller(typeof(Program).Assembly, args))
                {
                    // The same state dictionary is shared by Install, Commit and Rollback so that
                    // rollback can undo what Install recorded.
                    IDictionary state = new Hashtable();
                    inst.UseNewContext = true;
                    try
                    {
                        if (undo)
                        {
                            inst.Uninstall(state);
                        }
                        else
                        {
                            inst.Install(state);
                            inst.Commit(state);
                        }
                    }
                    catch
                    {
                        try
                        {
                            inst.Rollback(state);
                        }
                        catch { }
                        // Errors from Rollback are swallowed so that the original exception is
                        // rethrown and its message printed below.
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }
    }
}
