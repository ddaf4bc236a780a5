using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Broker.Application.Common.Concrete;
using Broker.api.Helpers;
using Microsoft.Extensions.Configuration;

namespace Broker.api
{
    public class Program
    {
        /// <summary>
        /// The PFX password to be used for secure transmission
        /// </summary>
        private static string pfxPassword = "<pfx-password>";

        /// <summary>
        /// Main Method
        /// </summary>
        /// <param name="args">Our Arguments</param>
        public static void Main(string[] args)
        {
            // The settings file is optional; when it is absent every lookup returns null and the
            // certificate falls through to the bundled files or a generated one.
            var config = new ConfigurationBuilder()
                            .SetBasePath(Directory.GetCurrentDirectory())
                            .AddJsonFile("appsettings.json", true)
                            .Build();

            // Get our local port, and check it
            Startup.LocalServerPort = PortHelper.GetFreePort(config.GetValue<string>("Hosting:LocalPort"));

            // Calculate / build our SSL
            X509Certificate2 cert = null;
            // Certificate files are resolved next to the assembly, not the working directory used
            // for configuration and content root.
            var currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // A configured PFX path takes precedence over both files beside the executable; if it
            // is set but the file is missing, startup stops here rather than falling back.
            if (!string.IsNullOrEmpty(config.GetValue<string>("Ssl:pfxPath"))) {
                // Try this first
                string pfxLocation = config.GetValue<string>("Ssl:pfxPath");
                string pfxPass = config.GetValue<string>("Ssl:pfxPassword");
                if (File.Exists(pfxLocation)) {
                    cert = new X509Certificate2(File.ReadAllBytes(pfxLocation), pfxPass);
                } else {
                    throw new Exception("Unable to open PFX file > "+pfxLocation+" <");
                }
                
            } else if (File.Exists(Path.Combine(currentDir, "ux.sec"))) {
                // Pull cert from file
                cert = new X509Certificate2(File.ReadAllBytes(Path.Combine(currentDir, "ux.sec")), pfxPassword);

            } else if (File.Exists(Path.Combine(currentDir, "ux-def.sec"))) {
                // Pull cert from file
                cert = new X509Certificate2(File.ReadAllBytes(Path.Combine(currentDir, "ux-def.sec")), pfxPassword);

            } else {

                //Create our certificate generator
                var certificateGenerator = new BouncyCastleCertificateGenerator();

                //Let's create a self signed certificate
                cert = certificateGenerator.GenerateSelfSigned(
                    TimeSpan.FromDays(365 * 3), "ncphost",
                    pfxPassword,
                    4096
                    );

                //Save the certificate next to the exe, so that it is re-used on the next start.
                byte[] certPfx = cert.Export(X509ContentType.Pfx, pfxPassword);
                // Written as "ux.sec" so the second branch picks it up on the next start;
                // "ux-def.sec" is only read, never written. Both bundled files must use the
                // built-in password, not the configured one.
                System.IO.File.WriteAllBytes(Path.Combine(currentDir, "ux.sec"), certPfx);
            }

            //Let's finally build our host 
            CreateWebHostBuilder(args)
                .UseKestrel(options =>
                {
                    // Stops Kestrel from sending a Server header.
                    options.AddServerHeader = false;
                    // Binding to loopback means only this machine can connect. The port comes from
                    // PortHelper, checked against the configured value, so it can differ from
                    // appsettings.
                    options.Listen(IPAddress.Loopback, Startup.LocalServerPort, listenOptions =>
                    {
                        // Only TLS 1.2 is offered; clients that cannot negotiate it fail the
                        // handshake.
                        var httpsConnectionAdapterOptions = new HttpsConnectionAdapterOptions
                        {
                            SslProtocols = SslProtocols.Tls12,
                            ServerCertificate = cert
                        };
                        listenOptions.UseHttps(httpsConnectionAdapterOptions);
                    });
                })
                .UseContentRoot(Directory.GetCurrentDirectory())
                .Build()
                .Run();
        }

        /// <summary>
        /// Build our webhost
        /// </summary>
        /// <param name="args">The same arguments as the web host.</param>
        /// <returns>Our IWebHostBuilder based upon our new start-up class</returns>
        public static IWebHostBuilder CreateWebHostBuilder(string[] args) =>
            WebHost.CreateDefaultBuilder(args)
                .UseStartup<Startup>();
    }
}
