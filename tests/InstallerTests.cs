/*
 * Checks that the service assembly carries one installer marked [RunInstaller(true)] and that it
 * registers a service named SeltaDor set to start automatically.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace selsaDex.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// Program.Install hands the service's own assembly to AssemblyInstaller, which runs the
        /// installers marked [RunInstaller(true)] in it.
        /// </summary>
        [Fact]
        public void ServiceAssemblyRegistersSeltaDorWithAutomaticStart()
        {
            // Single throws when no type or more than one type qualifies, so a second marked
            // installer also fails the test.
            Type installerType = typeof(Service1).Assembly.GetTypes().Single(t =>
                typeof(Installer).IsAssignableFrom(t) &&
                t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller));
            Installer installer = (Installer)Activator.CreateInstance(installerType);
            // Single also requires exactly one ServiceInstaller among the installer's children.
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("SeltaDor", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }
    }
}
